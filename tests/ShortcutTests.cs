/*
 * Tests the shortcut table, its overrides file, launcher captions, in-window key chords and global
 * hotkeys. Each test resets the data and applies an empty override set so the defaults hold, then
 * shows FormMain. Dispose repeats those steps and tears down the singletons. Global hotkeys are
 * simulated by finding the registration id for a modifier and virtual-key pair in the manager's
 * private _idToCombo map, then passing a WM_HOTKEY (0x0312) message to FormMain.WndProc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using QuarkQlip.Shortcuts;
using Xunit;

namespace QuarkQlip.Tests
{
    public class ShortcutTests : IDisposable
    {
        /// <summary>
        /// Win32 hotkey modifier flag for the Ctrl key.
        /// </summary>
        private const uint MOD_CONTROL = 0x0002;

        public ShortcutTests()
        {
            TestUtil.ResetData();
            ShortcutManager.ApplyShortcutOverrides(new Dictionary<string, string[]>(), false);
            FormMain.Instance.Show();
        }

        public void Dispose()
        {
            FormClipboardHistoryViewer.Instance._coverFlowForm?.Dispose();
            FormClipboardHistoryViewer.Instance.Dispose();
            FormMain.Instance.Dispose();
            ShortcutManager.ApplyShortcutOverrides(new Dictionary<string, string[]>(), false);
            TestUtil.ResetData();
        }

        private static void KeyDown(Keys keys)
            => TestUtil.Invoke(FormMain.Instance, "FormMain_KeyDown", FormMain.Instance, new KeyEventArgs(keys));

        private static void SendHotkey(uint mods, uint vk)
        {
            var manager = TestUtil.Private<object>(FormMain.Instance, "_hotkeyManager");
            var ids = (System.Collections.IDictionary)TestUtil.Private<object>(manager, "_idToCombo");
            // Exactly one id must map to the (mods, vk) tuple, otherwise Single throws.
            int id = ids.Keys.Cast<int>().Single(k => ids[k].Equals((mods, vk)));
            var args = new object[] { Message.Create(FormMain.Instance.Handle, 0x0312, new IntPtr(id), IntPtr.Zero) };
            typeof(FormMain).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(FormMain.Instance, args);
        }

        private static bool ViewerVisible => FormClipboardHistoryViewer.Instance.Visible;

        [Fact]
        public void Overrides_ReplaceTheDefaultAreSavedAndABrokenFileLeavesTheDefaults()
        {
            // The key is matched without regard to case, so "coverflowform" lands on CoverFlowForm
            // while other entries keep their defaults. Passing true also saves the overrides to
            // disk.
            ShortcutManager.ApplyShortcutOverrides(new Dictionary<string, string[]> { ["coverflowform"] = new[] { "Ctrl+F2" } }, true);

            Assert.Equal(new[] { "Ctrl+F2" }, ShortcutManager.ShortcutTable["CoverFlowForm"]);
            Assert.Equal(new[] { "Ctrl+Q+Q" }, ShortcutManager.ShortcutTable["FormClipboardHistoryViewer"]);
            Assert.Equal(new[] { "Ctrl+F2" }, ShortcutManager.LoadShortcutOverridesOrEmpty()["CoverFlowForm"]);

            // After a broken JSON file is loaded, the table falls back to the default Ctrl+SPACE.
            File.WriteAllText(Path.Combine(TestUtil.DataFolder, "AppShortcuts.json"), "{ broken");
            ShortcutManager.InitializeFromDisk();

            Assert.Equal(new[] { "Ctrl+SPACE" }, ShortcutManager.ShortcutTable["CoverFlowForm"]);
        }

        [Fact]
        public void LauncherCaptions_ShowTheShortcutAndFollowChanges()
        {
            var button = TestUtil.Private<Button>(FormMain.Instance, "btnCoverFlowForm");
            // Captions append the shortcut in full-width parentheses, with spaces around +.
            // ShortcutUi.Refresh builds the caption from the control name alone.
            Assert.Equal("履歴カバーフロー📚（Ctrl + Space）", button.Text);
            Assert.Equal("ユーザー辞書📕（Ctrl + ↓）", ShortcutTagRegistryCaption("btnUserDictionary"));

            ShortcutManager.ApplyShortcutOverrides(new Dictionary<string, string[]> { ["CoverFlowForm"] = new[] { "Ctrl+F2" } }, false);

            // The caption follows an override change asynchronously, so messages are pumped for up
            // to 3 s.
            Assert.True(TestUtil.PumpUntil(() => button.Text == "履歴カバーフロー📚（Ctrl + F2）", 3000));
        }

        private static string ShortcutTagRegistryCaption(string controlName)
        {
            using (var panel = new Panel())
            {
                var b = new Button { Name = controlName };
                panel.Controls.Add(b);
                ShortcutUi.Refresh(panel);
                return b.Text;
            }
        }

        [Fact]
        public void LauncherKeys_ChordOpensTheViewerOnlyWithinItsWindowAndSinglesFireAtOnce()
        {
            // Two Ctrl+Q presses 600 ms apart are too slow for the Ctrl+Q+Q chord, so the viewer
            // stays hidden. A third press right after the second completes the chord.
            KeyDown(Keys.Control | Keys.Q);
            Thread.Sleep(600);
            KeyDown(Keys.Control | Keys.Q);
            Assert.False(ViewerVisible);

            KeyDown(Keys.Control | Keys.Q);
            Assert.True(ViewerVisible);

            // A single-key shortcut fires on its first press.
            KeyDown(Keys.Control | Keys.Space);
            Assert.True(FormClipboardHistoryViewer.Instance._coverFlowForm.Visible);
        }

        [Fact]
        public void Hotkeys_SinglesAndSequencesRunTheirActionThroughTheLauncher()
        {
            // This action name is expected to return false.
            Assert.False(FormMain.Instance.InvokeShortcutAction("Screenshots_Func", "スクリーンショット"));

            SendHotkey(MOD_CONTROL, 0x20);          // Ctrl+Space
            Assert.True(FormClipboardHistoryViewer.Instance._coverFlowForm.Visible);
            Assert.True(FormMain.Instance.InvokeShortcutAction("CoverFlowForm_Hide", "ESC"));
            Assert.False(FormClipboardHistoryViewer.Instance._coverFlowForm.Visible);

            // A comma separates the steps of a sequence. The first hotkey alone does nothing, and
            // the second completes the sequence.
            ShortcutManager.ApplyShortcutOverrides(new Dictionary<string, string[]> { ["FormClipboardHistoryViewer"] = new[] { "Ctrl+F1, F4" } }, false);
            SendHotkey(MOD_CONTROL, 0x70);          // Ctrl+F1
            Assert.False(ViewerVisible);
            SendHotkey(MOD_CONTROL, 0x73);          // Ctrl+F4
            Assert.True(ViewerVisible);

            // + の前後に空白がある連続キーも登録される
            ShortcutManager.ApplyShortcutOverrides(new Dictionary<string, string[]> { ["CoverFlowForm"] = new[] { "Ctrl + F2, F3" } }, false);
            SendHotkey(MOD_CONTROL, 0x71);          // Ctrl+F2
            SendHotkey(MOD_CONTROL, 0x72);          // Ctrl+F3
            Assert.True(FormClipboardHistoryViewer.Instance._coverFlowForm.Visible);
        }

        [Fact]
        public void Hotkeys_AreRegisteredAgainWhenTheWindowHandleIsRecreated()
        {
            using (var window = new Form())
            {
                Assert.NotEqual(IntPtr.Zero, window.Handle);
                // Creating the manager registers hotkeys for the window. After the handle is
                // recreated, the id map must still be populated.
                using (var manager = new ShortcutGlobalHotkeyManager(window))
                {
                    var ids = TestUtil.Private<System.Collections.IDictionary>(manager, "_idToCombo");
                    Assert.NotEmpty(ids);

                    TestUtil.Invoke(window, "RecreateHandle");

                    Assert.NotEmpty(ids);
                }
            }
        }

        [Fact]
        public void Reload_WaitsForAFileStillLockedByItsWriterInsteadOfDroppingTheOverrides()
        {
            ShortcutManager.ApplyShortcutOverrides(new Dictionary<string, string[]> { ["CoverFlowForm"] = new[] { "Ctrl+F2" } }, true);
            Thread.Sleep(800);   // 保存で起きた再読み込みが終わるのを待つ
            string path = Path.Combine(TestUtil.DataFolder, "AppShortcuts.json");

            // The file stays open with no sharing while the reload runs, so the reload cannot read
            // it. The table must keep Ctrl+F2 rather than losing the overrides.
            using (var writer = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var json = System.Text.Encoding.UTF8.GetBytes("{\"CoverFlowForm\": [\"Ctrl+F3\"]}");
                writer.Write(json, 0, json.Length);
                writer.Flush();
                typeof(ShortcutManager).GetMethod("DebouncedReload", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Thread.Sleep(300);
                Assert.Equal(new[] { "Ctrl+F2" }, ShortcutManager.ShortcutTable["CoverFlowForm"]);
            }

            // Once the writer has closed the file, the pending reload must pick up Ctrl+F3 within
            // 2 s.
            Assert.True(TestUtil.PumpUntil(() => ShortcutManager.ShortcutTable["CoverFlowForm"][0] == "Ctrl+F3", 2000));
        }
    }
}
