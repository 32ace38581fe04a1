using System;
using System.Drawing;
using System.IO;
using System.Linq;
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
        }

        public void Dispose()
        {
            FormClipboardHistoryViewer.Instance._coverFlowForm?.Dispose();
            FormClipboardHistoryViewer.Instance.Dispose();
            FormMain.Instance.Dispose();
            TestUtil.ResetData();
        }

        private static string[] HistoryFiles()
            => Directory.Exists(ClipboardHistoryManager.HistoryFolder)
                ? Directory.GetFiles(ClipboardHistoryManager.HistoryFolder).OrderBy(f => f).ToArray()
                : new string[0];

        [Fact]
        public void CoverFlow_OpensWithOneCardPerEntry()
        {
            ClipboardHistoryManager.SaveTextEntry("alpha");
            System.Threading.Thread.Sleep(5);
            ClipboardHistoryManager.SaveTextEntry("beta");

            FormMain.Instance.ShowCoverFlowForm();

            var cf = FormClipboardHistoryViewer.Instance._coverFlowForm;
            Assert.Same(CoverFlowForm.Instance, cf);
            Assert.True(cf.Visible);
            var cards = TestUtil.Private<FlowLayoutPanel>(cf, "_flowPanel").Controls.OfType<CoverFlowCard>().ToList();
            Assert.Equal(2, cards.Count);
        }
    }
}
