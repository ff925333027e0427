using System;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Structs;

namespace GalriTix.Pdf
{
    /// <summary>
    /// Debounces find results so that one final count is reported after the results settle.
    /// </summary>
    public class FindHandler : IFindHandler
    {
        public event EventHandler<int> Finding;

        public event EventHandler<int> Finished;

        private DispatcherTimer _findTimer;

        private int _count;

        public FindHandler()
        {
            if (_findTimer == null)
            {
                // Results must stop arriving for 500 ms before Finished fires.
                _findTimer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 0, 0, 500) };
            }
            _findTimer.Tick += _findTimer_Tick;
        }

        private void _findTimer_Tick(object sender, EventArgs e)
        {
            // Finished fires once per quiet period until the next result restarts the timer.
            _findTimer.Stop();

            Finished?.Invoke(this, _count);
        }

        /// <summary>
        /// 찾는 단어의 갯수를 세기 위해 찾는 단어가 뷰 영역에 존재할 때 발생
        /// (뷰 영역에 없을 때는 찾을 수 없음)
        /// </summary>
        /// <param name="browserControl"></param>
        /// <param name="browser"></param>
        /// <param name="identifier"></param>
        /// <param name="count">찾은 갯수</param>
        /// <param name="selectionRect"></param>
        /// <param name="activeMatchOrdinal"></param>
        /// <param name="finalUpdate"></param>
        public void OnFindResult(IWebBrowser browserControl, IBrowser browser, int identifier, int count, Rect selectionRect, int activeMatchOrdinal, bool finalUpdate)
        {
            // Each result restarts the timer, so Finished waits for 500 ms with no new result.
            if (_findTimer.IsEnabled)
            {
                _findTimer.Stop();
            }

            Finding?.Invoke(this, count);

            _count = count;

            _findTimer.Start();
        }
    }
}
