/*
 * Drives the clipboard history recorder, the history viewer and the cover-flow window through
 * their real singleton forms, calling private handlers by reflection via TestUtil. Each test
 * starts from reset data, a shown FormMain and an empty clipboard. Calling the timer tick stands
 * in for the periodic clipboard check, which saves new content as timestamped files in
 * ClipboardHistoryManager.HistoryFolder. The cover flow is opened through
 * FormMain.ShowCoverFlowForm and inspected through the cards in its private _flowPanel. Dispose
 * tears the singletons down, cover flow first, and resets the data again.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QuarkQlip.Tests
{
    public class ClipboardHistoryTests : IDisposable
    {
        public ClipboardHistoryTests()
        {
            TestUtil.ResetData();
            FormMain.Instance.Show();
            Clipboard.Clear();
        }

        public void Dispose()
        {
            // The cover flow hangs off the viewer, so it is disposed first. The null check covers
            // tests that never opened it.
            FormClipboardHistoryViewer.Instance._coverFlowForm?.Dispose();
            FormClipboardHistoryViewer.Instance.Dispose();
            FormMain.Instance.Dispose();
            TestUtil.ResetData();
        }

        /// <summary>
        /// Sorting by name matches time order because the names are fixed-width timestamps. An
        /// absent folder counts as no entries.
        /// </summary>
        private static string[] HistoryFiles()
            => Directory.Exists(ClipboardHistoryManager.HistoryFolder)
                ? Directory.GetFiles(ClipboardHistoryManager.HistoryFolder).OrderBy(f => f).ToArray()
                : new string[0];

        /// <summary>
        /// Runs one clipboard poll synchronously by calling the timer handler directly.
        /// </summary>
        private static void Tick() => TestUtil.Invoke(FormMain.Instance, "clipboardTimer_Tick", null, EventArgs.Empty);

        private static string SaveText(string text)
        {
            Thread.Sleep(5);   // ファイル名はミリ秒単位の日時
            return ClipboardHistoryManager.SaveTextEntry(text);
        }

        private static Bitmap Picture(Color color, int width = 40, int height = 30)
        {
            var bmp = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bmp)) g.Clear(color);
            return bmp;
        }

        /// <summary>
        /// Builds 40x40 images with the same colour counts but mirrored halves, so only their
        /// layout tells them apart.
        /// </summary>
        private static Bitmap HalfDark(bool leftDark)
        {
            var bmp = Picture(Color.White, 40, 40);
            using (var g = Graphics.FromImage(bmp)) g.FillRectangle(Brushes.Black, leftDark ? 0 : 20, 0, 20, 40);
            return bmp;
        }

        /// <summary>
        /// The cover-flow form is owned by the viewer singleton, so after being shown it is read
        /// back from there.
        /// </summary>
        private static CoverFlowForm OpenCoverFlow()
        {
            FormMain.Instance.ShowCoverFlowForm();
            return FormClipboardHistoryViewer.Instance._coverFlowForm;
        }

        private static CoverFlowCard[] Cards(CoverFlowForm cf)
            => TestUtil.Private<FlowLayoutPanel>(cf, "_flowPanel").Controls.OfType<CoverFlowCard>().ToArray();

        [Fact]
        public void Recorder_SavesNewTextButNotTheStartContentOrTheCoverFlowsOwnCopies()
        {
            Clipboard.SetText("before start");
            // Content already present when recording starts is taken as the baseline and is not
            // saved.
            Tick();
            Assert.Empty(HistoryFiles());

            Clipboard.SetText("copied text");
            Tick();
            // The second tick sees the same text and must not write it again, so exactly one file
            // results.
            Tick();
            var files = HistoryFiles();
            Assert.Single(files);
            Assert.Equal("copied text", File.ReadAllText(files[0]));
            Assert.Matches(@"^\d{4}\.\d{2}\.\d{2} \d{2}-\d{2}-\d{2}-\d{3}\.txt$", Path.GetFileName(files[0]));

            // With this flag set, the next clipboard change counts as the cover flow's own copy
            // and is skipped.
            FormMain.Instance.By_CopySelectedCardToClipboard_Flag = true;
            Clipboard.SetText("from a card");
            Tick();
            Assert.Single(HistoryFiles());
        }

        [Fact]
        public void Viewer_LoadsTextAndImageEntriesNewestFirst()
        {
            string text = SaveText("older");
            Thread.Sleep(5);
            string image;
            using (var bmp = Picture(Color.Blue)) image = ClipboardHistoryManager.SaveImageEntry(bmp);

            // Entries are expected newest first. Image entries carry their bitmap and text entries
            // their text.
            var entries = FormClipboardHistoryViewer.Instance.LoadClipboardHistoryEntries();

            Assert.Equal(new[] { image, text }.Select(Path.GetFileName), entries.Select(e => Path.GetFileName(e.filePath)));
            Assert.Equal(new[] { "画像", "テキスト" }, entries.Select(e => e.title));
            Assert.Equal(new Size(40, 30), entries[0].image.Size);
            Assert.Equal("older", entries[1].text);
        }

        [Fact]
        public void CoverFlow_CopiesTheSelectedCardWithoutANewHistoryFile()
        {
            SaveText("alpha");
            SaveText("beta");
            var cf = OpenCoverFlow();
            var cards = Cards(cf);
            // Cards are listed newest first, so beta precedes alpha. The tick that follows settles
            // the baseline before the file list is snapshotted.
            Assert.Equal(new[] { "beta", "alpha" }, cards.Select(c => c.TextOverlayLabel.Text));
            Tick();
            var before = HistoryFiles();

            // Selecting without moving and then copying must put the card's text on the clipboard.
            // The later tick must leave the history files exactly as they were.
            TestUtil.Invoke(cf, "SelectCard_NoMove", cards[1]);
            TestUtil.Invoke(cf, "CopySelectedCardToClipboard");
            Tick();

            Assert.Equal("alpha", Clipboard.GetText());
            Assert.Equal(before, HistoryFiles());
        }

        [Fact]
        public void CoverFlow_ShiftComposesInClickOrderAndCtrlInTimeOrder()
        {
            SaveText("old");
            SaveText("new");
            var cf = OpenCoverFlow();
            var cards = Cards(cf);

            // Holding Shift starts compose mode. Releasing it copies the joined texts, separated
            // by a blank line, in click order, so here the newer card comes first.
            TestUtil.Invoke(cf, "CoverFlowForm_KeyDown", cf, new KeyEventArgs(Keys.ShiftKey));
            Assert.Equal("Compose: Click-order (Shift)", TestUtil.Private<Label>(cf, "_composePill").Text);
            cf.OnCardClickedForCompose(cards[0]);
            cf.OnCardClickedForCompose(cards[1]);
            TestUtil.Invoke(cf, "CoverFlowForm_KeyUp", cf, new KeyEventArgs(Keys.ShiftKey));
            // Clipboard line breaks are normalised so the comparison also holds where
            // Environment.NewLine is LF.
            Assert.Equal("new" + Environment.NewLine + Environment.NewLine + "old", Clipboard.GetText().Replace("\r\n", Environment.NewLine));

            // With Ctrl, the same two clicks yield time order, so the older text comes first
            // whatever the click order.
            TestUtil.Invoke(cf, "CoverFlowForm_KeyDown", cf, new KeyEventArgs(Keys.ControlKey));
            Assert.Equal("Compose: Chrono (Ctrl)", TestUtil.Private<Label>(cf, "_composePill").Text);
            cf.OnCardClickedForCompose(cards[0]);
            cf.OnCardClickedForCompose(cards[1]);
            TestUtil.Invoke(cf, "CoverFlowForm_KeyUp", cf, new KeyEventArgs(Keys.ControlKey));
            Assert.StartsWith("old", Clipboard.GetText());
        }

        [Fact]
        public void Compose_EscCancelsAndImagesMergeVerticallyAtTheWidestWidth()
        {
            SaveText("one");
            SaveText("two");
            var cf = OpenCoverFlow();
            Clipboard.SetText("unchanged");
            TestUtil.Invoke(cf, "CoverFlowForm_KeyDown", cf, new KeyEventArgs(Keys.ShiftKey));
            cf.OnCardClickedForCompose(Cards(cf)[0]);
            // Esc during compose drops the selection, so releasing Shift afterwards copies
            // nothing.
            TestUtil.Invoke(cf, "CoverFlowForm_KeyDown", cf, new KeyEventArgs(Keys.Escape));
            TestUtil.Invoke(cf, "CoverFlowForm_KeyUp", cf, new KeyEventArgs(Keys.ShiftKey));
            Assert.Equal("unchanged", Clipboard.GetText());

            // mono のクリップボードは画像を受け渡せないため、縦結合そのものを確かめる
            var merge = typeof(SelectionComposer).GetMethod("MergeImagesVertically", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            using (var top = Picture(Color.Red, 40, 30))
            using (var bottom = Picture(Color.Green, 20, 10))
            using (var merged = (Bitmap)merge.Invoke(null, new object[] { new System.Collections.Generic.List<Image> { top, bottom } }))
            {
                // The result is as wide as the widest image (40) and as tall as the sum of the
                // heights (30 + 10 = 40). Since (5, 35) is green, the narrower image sits below
                // the first, starting at the left edge.
                Assert.Equal(new Size(40, 40), merged.Size);
                Assert.Equal(Color.Red.ToArgb(), merged.GetPixel(5, 5).ToArgb());
                Assert.Equal(Color.Green.ToArgb(), merged.GetPixel(5, 35).ToArgb());
            }
        }

        [Fact]
        public void CoverFlow_DeleteRemovesTheCardAndItsFile()
        {
            string keep = SaveText("keep");
            string gone = SaveText("gone");
            var cf = OpenCoverFlow();
            var card = Cards(cf).Single(c => c.TextOverlayLabel.Text == "gone");

            // Invoking the card's delete handler must delete its file and remove the card at once.
            TestUtil.Invoke(card, "BtnDelete_Click", null, EventArgs.Empty);

            Assert.False(File.Exists(gone));
            Assert.Equal(new[] { "keep" }, Cards(cf).Select(c => c.TextOverlayLabel.Text));
        }

        [Fact]
        public void Recorder_AddsANewCardAndDropsTheOlderDuplicateWhileTheCoverFlowIsOpen()
        {
            string old = SaveText("same");
            SaveText("other");
            var cf = OpenCoverFlow();
            // Settles the baseline so the following clipboard change is seen as new.
            Tick();

            // Copying text equal to an older entry saves a new file and puts its card first. It
            // also deletes the older file and card, so the count stays at two.
            Clipboard.SetText("same");
            Tick();

            var cards = Cards(cf);
            Assert.Equal(new[] { "same", "other" }, cards.Select(c => c.TextOverlayLabel.Text));
            Assert.NotEqual(old, cards[0].FilePath);
            Assert.False(File.Exists(old));
            Assert.Equal(2, HistoryFiles().Length);
        }

        [Fact]
        public void CoverFlow_ScrolledPanelCentresTheNextCardAndKeepsAVisibleRestoredCard()
        {
            // Twelve cards give the panel enough width to scroll.
            for (int i = 0; i < 12; i++) SaveText("card" + i);
            var cf = OpenCoverFlow();
            var panel = TestUtil.Private<FlowLayoutPanel>(cf, "_flowPanel");
            TestUtil.Invoke(cf, "SelectCard_NoMove", Cards(cf)[0]);
            for (int i = 1; i < 8; i++)
            {
                // Each call moves the selection to the next card. The centring check below applies
                // only once a card's centre is past the panel's middle, and it allows 20 pixels
                // either way.
                TestUtil.Invoke(cf, "SelectNext");
                var sel = Cards(cf)[i];
                Assert.True(sel.IsSelected);
                // 先頭側はスクロール 0 で止まる。5 枚目からは中央に来る
                if (sel.Left + sel.Width / 2 > panel.ClientSize.Width / 2)
                    Assert.InRange(sel.Left + sel.Width / 2 - panel.ClientSize.Width / 2, -20, 20);
            }

            // 見えているカードの選択復元ではスクロールしない
            var visible = Cards(cf)[5];
            // Precondition: card 5 lies fully inside the viewport with at least 8 pixels to spare
            // on each side.
            Assert.InRange(visible.Left, 8, panel.ClientSize.Width - visible.Width - 8);
            var before = panel.AutoScrollPosition;
            // The card must end up selected while the scroll position stays where it was.
            cf.RequestRestoreSelectionByKey(visible.PersistKey, true, true);
            Assert.True(visible.IsSelected);
            // mono の AutoScrollPosition はパディング（8px）分ずれて読めるので、その幅は許す
            Assert.InRange(panel.AutoScrollPosition.X, before.X - 8, before.X + 8);
        }

        [Fact]
        public void CoverFlow_RestoreRequestedBeforeTheCardsExistIsRetriedOnce()
        {
            var cf = OpenCoverFlow();
            string path = SaveText("later");
            // The key is fp| plus the file path. The request arrives before the card exists, so it
            // must be held and retried once the card is added.
            cf.RequestRestoreSelectionByKey("fp|" + path, false, true);
            cf.AddNewTextEntry("later", path);

            // Messages are pumped for up to 2000 ms. Afterwards the deferred centring timer must
            // be stopped, so the retry does not repeat.
            Assert.True(TestUtil.PumpUntil(() => Cards(cf).Single().IsSelected, 2000));
            Assert.False(TestUtil.Private<System.Windows.Forms.Timer>(cf, "_deferredCenterTimer").Enabled);
        }

        [Fact]
        public void CoverFlow_HidesOnUserCloseButClosesOnApplicationExit()
        {
            SaveText("one");
            var cf = OpenCoverFlow();
            var user = new FormClosingEventArgs(CloseReason.UserClosing, false);
            // A user close is cancelled and the window is only hidden, so the same instance can be
            // shown again. An application-exit close is let through.
            TestUtil.Invoke(cf, "OnFormClosing", user);
            Assert.True(user.Cancel);
            Assert.False(cf.Visible);

            var exit = new FormClosingEventArgs(CloseReason.ApplicationExitCall, false);
            TestUtil.Invoke(cf, "OnFormClosing", exit);
            Assert.False(exit.Cancel);
        }

        [Fact]
        public void CoverFlow_UpdateEntriesDisposesTheOldCards()
        {
            SaveText("one");
            var cf = OpenCoverFlow();
            var old = Cards(cf).Single();
            // Hiding and showing again rebuilds the cards from disk. The earlier card objects must
            // be disposed, not left in the panel.
            cf.Hide();

            FormMain.Instance.ShowCoverFlowForm();

            Assert.True(old.IsDisposed);
            Assert.Equal(new[] { "one" }, Cards(cf).Select(c => c.TextOverlayLabel.Text));
        }

        [Fact]
        public void CoverFlow_ImageAddedOverASamePathWithNewContentIsNotLaterTakenAsADuplicate()
        {
            var cf = OpenCoverFlow();
            string path, other;
            using (var bmp = HalfDark(true)) path = ClipboardHistoryManager.SaveImageEntry(bmp);
            Thread.Sleep(5);
            using (var bmp = HalfDark(true)) other = ClipboardHistoryManager.SaveImageEntry(bmp);

            // The second add reuses path with the other half darkened. The third image equals the
            // first content but not the current content at path, so path's file must survive and
            // both cards remain, newest first.
            cf.AddNewImageEntry(HalfDark(true), path);
            cf.AddNewImageEntry(HalfDark(false), path);   // 同じパスに別の内容
            cf.AddNewImageEntry(HalfDark(true), other);    // 旧い内容と同じ画像

            Assert.True(File.Exists(path));
            Assert.Equal(new[] { other, path }, Cards(cf).Select(c => c.FilePath));
        }

        [Fact]
        public void CoverFlow_PrependedImageRemovesTheCardOfTheSameImage()
        {
            string old;
            using (var bmp = HalfDark(true)) old = ClipboardHistoryManager.SaveImageEntry(bmp);
            var cf = OpenCoverFlow();

            // The tuple holds image, text, title and path. An image identical to an existing card,
            // under a different path, must delete that card's file, and the panel is expected to
            // end up empty.
            cf.PrependEntry((HalfDark(true), "", "画像", old + ".new"));

            Assert.False(File.Exists(old));
            Assert.Empty(Cards(cf));
        }

        [Fact]
        public void CoverFlow_ReopeningRestoresTheLastSelectedCard()
        {
            SaveText("first");
            SaveText("second");
            var cf = OpenCoverFlow();
            // The card showing "first" is picked, selected and marked, and then the window is
            // hidden.
            var second = Cards(cf).Single(c => c.TextOverlayLabel.Text == "first");
            TestUtil.Invoke(cf, "SelectCard_NoMove", second);
            second.IsSelected = true;
            cf.Hide();

            // Reopening must record that card's PersistKey in FormMain and select the same card
            // again among the rebuilt ones.
            FormMain.Instance.ShowCoverFlowForm();

            Assert.Equal(second.PersistKey, FormMain.Instance.LastSelectedCoverFlowKey);
            Assert.Equal("first", Cards(cf).Single(c => c.IsSelected).TextOverlayLabel.Text);
        }
    }
}
