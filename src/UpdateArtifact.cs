/*
 * Describes a downloadable app update's version, build, URL, size and SHA-256 hash.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;

namespace Norrevel.Windows.Dev;

internal sealed record UpdateArtifact(string Version, int Build, Uri Url, long Bytes, string Sha256);
