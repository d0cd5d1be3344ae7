using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace WelnoTec.Tests.Browser
{
    public class BrowserTests
    {
        [Fact]
        public void StartUrl_OpensPage_RecordsHistoryAndSession()
        {
            string url = Ui.Page("Başlangıç sayfası");
            var f = Ui.Open(new Uri(url).LocalPath);
            try
            {
                Ui.Until(() => Ui.Cur(f).Title == "Başlangıç sayfası");
                Assert.Equal(url, Ui.Cur(f).Core.Source);
                Assert.Equal(url, Store.History[Store.History.Count - 1].Url);
                Assert.Contains(Store.LoadSession(), e => e.Url == url);
            }
            finally { f.Close(); }
        }
    }
}
