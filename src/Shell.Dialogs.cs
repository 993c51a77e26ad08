/*
 * Drives the main window's modal flows and its settings panel. The update prompt and PIN
 * management each build a ContentDialog on the shell's root XamlRoot. The PIN flow does its async
 * checks inside PrimaryButtonClick under a deferral: it sets args.Cancel to keep the dialog open
 * on failure, and sets a local flag that the caller reads after ShowAsync returns to start
 * follow-up work. The nested PlayerSettingsPage class rebuilds its body panel for one of four settings
 * sections, and each control writes back through SetPref with a function that returns a changed
 * copy of the player preference record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Norrevel.Windows.Dev;

sealed partial class Shell {
    async Task CheckForUpdate() {
        // Returns without prompting unless an update is ready, no prompt is already open, the
        // window isn't closed and the root has a XamlRoot, which the dialog needs in order to
        // show.
        if (updateReady is not { } artifact || updateAsked || closed || root.XamlRoot == null) return;
        // Set before the await, so a second call while the dialog is open returns instead of
        // stacking another dialog.
        updateAsked = true;
        ContentDialogResult result;
        try {
            result = await new ContentDialog {
                Title = "업데이트",
                Content = $"NORREVEL {artifact.Version}이 준비됐습니다. 지금 다시 시작해서 설치할까요?\n나중에 하면 앱을 닫을 때 설치됩니다.",
                PrimaryButtonText = "지금 다시 시작",
                CloseButtonText = "나중에",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = root.XamlRoot
            }.ShowAsync();
        } finally {
            // Cleared whichever button was chosen, or when the dialog could not be shown, so a
            // later call can ask again.
            updateAsked = false;
        }
        if (result == ContentDialogResult.Primary)
            await RestartForUpdate();
    }

    /// <summary>
    /// Only "create", "change" and "remove" are told apart. Create hides the current-PIN box,
    /// remove hides the two new-PIN boxes, and change shows all three.
    /// </summary>
    async Task EditPin(string mode) {
        var current = new PasswordBox { PlaceholderText = "현재 PIN 4자리", PasswordChar = "*", MaxLength = 4, Width = 200 };
        var fresh = new PasswordBox { PlaceholderText = "새 PIN 4자리", PasswordChar = "*", MaxLength = 4, Width = 200 };
        var again = new PasswordBox { PlaceholderText = "새 PIN 확인", PasswordChar = "*", MaxLength = 4, Width = 200 };
        var message = new TextBlock {
            Foreground = Theme.Err,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        bool done = false;
        var panel = new StackPanel { Width = 280, Spacing = 12 };
        if (mode != "create") panel.Children.Add(current);
        if (mode != "remove") {
            panel.Children.Add(fresh);
            panel.Children.Add(again);
        }
        panel.Children.Add(message);
        var dialog = new ContentDialog {
            Title = mode == "change" ? "PIN 변경" : mode == "remove" ? "PIN 제거" : "PIN 만들기",
            Content = panel,
            PrimaryButtonText = mode == "remove" ? "제거" : "저장",
            CloseButtonText = "취소",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root.XamlRoot
        };
        dialog.PrimaryButtonClick += async (_, args) => {
            var deferral = args.GetDeferral();
            // Keeps the dialog open and shows the text under the fields; every failure path ends
            // here.
            void Fail(string text) {
                args.Cancel = true;
                message.Text = text;
                message.Visibility = Visibility.Visible;
            }
            try {
                // The checks run in order, so in change mode with both fields wrong, only the
                // current-PIN message appears.
                if (mode != "create" && !IsPin(current.Password)) {
                    Fail("지금 PIN 4자리를 입력해 주세요.");
                    return;
                }
                // For example, a new PIN of 1234 with a confirmation of 1243 fails here, before
                // any request is made.
                if (mode != "remove" && (!IsPin(fresh.Password) || fresh.Password != again.Password)) {
                    Fail("새 PIN 4자리를 두 번 똑같이 입력해 주세요.");
                    return;
                }
                // Change first verifies the current PIN and then falls through to CreatePin with
                // the new one. If verification throws, no new PIN is written.
                if (mode == "change") await SpoilerAccess.VerifyPin(api, current.Password, scope.Token);
                if (mode == "remove") await SpoilerAccess.RemovePin(api, current.Password, scope.Token);
                else await SpoilerAccess.CreatePin(api, fresh.Password, scope.Token);
                // Updated only after the request succeeded: remove clears it, while create and
                // change set it.
                spoilerPinSet = mode != "remove";
                done = true;
            } catch (SpoilerException exception) {
                // A SpoilerException shows its own message.
                Fail(exception.Message);
            } catch {
                Fail("PIN을 저장하지 못했습니다. 잠시 뒤 다시 시도해 주세요.");
            } finally {
                deferral.Complete();
            }
        };
        await dialog.ShowAsync();
        // RefreshSpoiler runs only after a successful save, once the dialog has closed.
        if (done) RefreshSpoiler();
    }

    private sealed partial class PlayerSettingsPage {
        // 탭은 많아지고 칸은 좁아서, 소리·재생·자막을 각각 칸을 차지하는 상단 탭으로 두지 않는다.
        // 이미 지나온 구획 트레일처럼 선택한 항목을 한쪽에 바로 펼친다 — 고를 것이 넷이라 한 화면에 다 들어간다.
        internal void ShowSettingsSection(int index) {
            // Cleared first because every section appends rows to body. The index must be 0 to 3
            // in the array order below; for example, 2 builds the audio rows, and only the button
            // at index 2 gets the accent border.
            body.Children.Clear();
            Action[] sections = { PlaybackSettings, SubtitleSettings, AudioSettings, PlaybackDeviceSettings };
            sections[index]();
            for (int i = 0; i < buttons.Count; i++)
                buttons[i].BorderBrush = i == index ? Theme.Accent : Theme.Clear;
        }

        // 저장된 값이 목록에 없을 때(예: 새 설정·외부 값)는 첫 칸으로 둔다 — 저장하지는 않아 기존 값을 보존한다.
        void AddComboSetting<T>(string label, (string Text, T Value)[] options, T current, Func<PlayerPreference, T, PlayerPreference> set) {
            var box = new ComboBox {
                Width = 200,
                ItemsSource = options.Select(x => x.Text).ToArray()
            };
            // Equals compares the boxed values. A stored speed of 1.0 matches the "1×" entry, but
            // 1.1 finds nothing and gives -1.
            int index = Array.FindIndex(options, x => Equals(x.Value, current));
            box.SelectedIndex = index < 0 ? 0 : index;
            box.SelectionChanged += (_, _) => {
                // SelectedIndex is set above, before this handler is attached, so building the box
                // writes nothing. The guard skips the write when the selection is cleared to -1.
                if (box.SelectedIndex >= 0) SetPref(p => set(p, options[box.SelectedIndex].Value));
            };
            AddSetting(label, box);
        }

        void AddToggle(string label, bool current, Func<PlayerPreference, bool, PlayerPreference> set) {
            var box = new CheckBox { IsChecked = current, MinWidth = 0 };
            // IsChecked is nullable, and null is written as false.
            box.Click += (_, _) => SetPref(p => set(p, box.IsChecked ?? false));
            AddSetting(label, box);
        }

        void PlaybackSettings() {
            AddComboSetting("기본 배속", new[] { ("0.75×", 0.75), ("1×", 1.0), ("1.25×", 1.25), ("1.5×", 1.5), ("2×", 2.0) },
                owner.playerPreference.Speed, (p, v) => p with { Speed = v });
            AddComboSetting("뒤로 이동", SecondChoices(new[] { 5, 10, 15, 30 }), owner.playerPreference.SeekBack, (p, v) => p with { SeekBack = v });
            AddComboSetting("앞으로 이동", SecondChoices(new[] { 5, 10, 15, 30 }), owner.playerPreference.SeekForward, (p, v) => p with { SeekForward = v });
            // 0 means off; the other values are the countdown in seconds.
            AddComboSetting("다음 회차 자동 재생", new[] { ("끔", 0), ("5초 뒤", 5), ("10초 뒤", 10), ("15초 뒤", 15), ("30초 뒤", 30) },
                owner.playerPreference.NextCountdown, (p, v) => p with { NextCountdown = v });
            AddComboSetting("인트로 · 지난 이야기", new[] { ("수동", false), ("자동 (3초 뒤 건너뛰기)", true) },
                owner.playerPreference.AutoSkipIntro, (p, v) => p with { AutoSkipIntro = v });
            AddComboSetting("크레딧", new[] { ("수동", false), ("자동 (3초 뒤 건너뛰기)", true) },
                owner.playerPreference.AutoSkipCredits, (p, v) => p with { AutoSkipCredits = v });
            AddToggle("전체 화면으로 영상 시작", owner.playerPreference.StartFullscreen, (p, v) => p with { StartFullscreen = v });
        }

        void SubtitleSettings() {
            AddComboSetting("글자 크기", new[] { ("작게", 0), ("보통", 1), ("크게", 2), ("아주 크게", 3) },
                owner.playerPreference.Size, (p, v) => p with { Size = v });
            AddComboSetting("글자 색", new[] { ("흰색", "white"), ("노란색", "yellow") },
                owner.playerPreference.SubtitleColor, (p, v) => p with { SubtitleColor = v });
            AddToggle("굵은 글자", owner.playerPreference.SubtitleBold, (p, v) => p with { SubtitleBold = v });
            AddComboSetting("배경", new[] { ("없음", 0), ("반투명 30%", 30), ("반투명 50%", 50), ("진하게 70%", 70) },
                owner.playerPreference.SubtitleBackground, (p, v) => p with { SubtitleBackground = v });
            // The values run from 100 at the bottom down to 85. Because the bottom entry is listed
            // first, an unlisted stored position displays as the bottom.
            AddComboSetting("세로 위치", new[] { ("맨 아래", 100), ("조금 위", 95), ("위", 90), ("더 위", 85) },
                owner.playerPreference.SubtitlePosition, (p, v) => p with { SubtitlePosition = v });
            AddToggle("ASS · SSA 원본 스타일 유지", owner.playerPreference.KeepAssStyle, (p, v) => p with { KeepAssStyle = v });
        }

        void AudioSettings() {
            // An unlisted stored volume, such as 60, displays as 50%, the first entry, and isn't
            // written until the user picks one.
            AddComboSetting("기본 음량", new[] { ("50%", 50), ("70%", 70), ("85%", 85), ("100%", 100) },
                owner.playerPreference.Volume, (p, v) => p with { Volume = v });
            // An unlisted stored delay displays as -500ms, the first entry, while the stored value
            // stays as it is.
            AddComboSetting("오디오 싱크 (+는 늦게)", new[] {
                    ("-500ms", -500), ("-250ms", -250), ("-100ms", -100), ("0ms", 0),
                    ("+100ms", 100), ("+250ms", 250), ("+500ms", 500)
                }, owner.playerPreference.AudioDelay, (p, v) => p with { AudioDelay = v });
            AddToggle("대사가 작으면 스테레오로 듣기", owner.playerPreference.Stereo, (p, v) => p with { Stereo = v });
            AddToggle("음량 평준화", owner.playerPreference.Normalize, (p, v) => p with { Normalize = v });
            AddToggle("HDMI 무손실 오디오 패스스루", owner.playerPreference.Passthrough, (p, v) => p with { Passthrough = v });
        }

        void PlaybackDeviceSettings() {
            var deviceBox = new ComboBox { Width = 320 };
            var bitPerfect = new CheckBox { IsChecked = owner.playerPreference.MusicBitPerfect, MinWidth = 0 };
            // Index 0 is always the Windows default, and it has an empty Name. An empty Name means
            // "no specific device" throughout this method.
            var devices = new List<MusicOutputDevice> { new("", "Windows 기본 장치") };
            // 목록을 비동기로 채우므로, 저장된 선택을 칸으로 돌리는 동안은 설정 저장을 막는다.
            bool filling = false;
            void FillDevices() {
                filling = true;
                deviceBox.ItemsSource = devices.ToArray();
                // FindIndex gives -1 when the saved name isn't in the list, and Math.Max turns
                // that into 0, the default entry.
                deviceBox.SelectedIndex = Math.Max(0, devices.FindIndex(x => x.Name == owner.playerPreference.MusicDevice));
                filling = false;
            }
            // 다른 장치를 고르면 비트퍼펙트를 켜고, Windows 기본으로 돌리면 끈다.
            deviceBox.SelectionChanged += (_, _) => {
                // Skips re-selecting the device that is already saved, so the refill after the
                // async load doesn't reset bit-perfect.
                if (filling || deviceBox.SelectedItem is not MusicOutputDevice chosen || chosen.Name == owner.playerPreference.MusicDevice) return;
                bool external = chosen.Name.Length > 0;
                bitPerfect.IsChecked = external;
                // MusicDeviceName keeps the label, so the placeholder entry can show it before the
                // list loads. It is cleared for the default device.
                SetPref(p => p with { MusicDevice = chosen.Name, MusicDeviceName = external ? chosen.Label : "", MusicBitPerfect = external });
            };
            bitPerfect.Click += (_, _) => SetPref(p => p with { MusicBitPerfect = bitPerfect.IsChecked ?? false });
            // Before the real list arrives, a saved device is added as a placeholder marked as
            // being checked, so the box can select it right away.
            if (owner.playerPreference.MusicDevice.Length > 0)
                devices.Add(new(owner.playerPreference.MusicDevice, (owner.playerPreference.MusicDeviceName.Length > 0 ? owner.playerPreference.MusicDeviceName : "고른 장치") + " (확인 중)"));
            FillDevices();
            AddSetting("출력 장치", deviceBox);
            AddSetting("비트퍼펙트 (독점 모드)", bitPerfect);
            body.Children.Add(new TextBlock {
                Text = "켜면 곡의 원래 형식 그대로 장치에 보냅니다. 무손실(FLAC 등)에서 효과가 있어요. 음악을 트는 동안 다른 앱 소리는 이 장치로 나오지 않고, 음량은 DAC·앰프에서 조절하세요. 장치를 열지 못하면 Windows 기본 출력으로 이어서 재생합니다.",
                Foreground = Theme.Sub,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 600,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new(0, 6, 0, 0)
            });
            async Task LoadDevices() {
                IReadOnlyList<MusicOutputDevice> found;
                // Enumeration runs on a worker thread. If it fails, the placeholder list stays as
                // it is.
                try { found = await Task.Run(() => MusicOutputs.List(null)); }
                catch { return; }
                // If the user switched sections while enumerating, body no longer holds this row's
                // Grid, and the result is dropped.
                if (body.Children.Contains(deviceBox.Parent as Grid) is false) return;
                // Rebuilt from scratch with the default entry first. A saved device that is absent
                // from the found list is appended with a not-connected label, so the selection
                // survives.
                devices = new List<MusicOutputDevice>(1 + found.Count) { new("", "Windows 기본 장치") };
                devices.AddRange(found);
                if (owner.playerPreference.MusicDevice.Length > 0 && found.All(x => x.Name != owner.playerPreference.MusicDevice))
                    devices.Add(new(owner.playerPreference.MusicDevice, (owner.playerPreference.MusicDeviceName.Length > 0 ? owner.playerPreference.MusicDeviceName : "고른 장치") + " (연결 안 됨)"));
                FillDevices();
            }
            // Not awaited: the section shows at once with the placeholder list and refills when
            // enumeration finishes.
            _ = LoadDevices();
        }

        void AddSetting(string label, FrameworkElement control) {
            // Each row is a two-column grid with a fixed 260-pixel label column, so the controls
            // line up across rows. Rows are appended to body in call order.
            var row = new Grid { ColumnSpacing = 16 };
            row.ColumnDefinitions.Add(new() { Width = new(260) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
            body.Children.Add(row);
        }
    }
}
