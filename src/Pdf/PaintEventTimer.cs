/*
 * Raises Finished once, when the rendered view appears to have settled. Each browser paint runs
 * script that asks the page for its screen rectangle, and PAGERECT events from the bound object
 * drive a debounce. A size change after the first report finishes at once; otherwise the timer
 * restarts, so Finished fires after one quiet interval. After Finished or Dispose, both
 * subscriptions are removed and nothing more is raised.
 */
using CefSharp.Wpf;
using System;
using System.Windows.Threading;

namespace GalriTix.Pdf
{
    public class PaintEventTimer
    {
        private DispatcherTimer _timer;

        private ChromiumWebBrowser _browser;

        private bool _isPainting;

        /// <summary>
        /// The quiet period used when the constructor is given no interval.
        /// </summary>
        private TimeSpan _interval = new TimeSpan(0, 0, 0, 0, 500);

        private bool _eventFired;

        public event EventHandler<EventArgs> Finished;

        public PaintEventTimer(ChromiumWebBrowser browser, TimeSpan? interval, Dispatcher dispatcher, JavascriptBoundObject boundObject)
        {
            if (browser != null)
            {
                _browser = browser;
                _browser.Paint += _browser_Paint;
            }

            if (dispatcher != null)
                _dispatcher = dispatcher;

            if (interval != null)
                _interval = (TimeSpan)interval;

            if (boundObject != null)
            {
                _boundObject = boundObject;
                _boundObject.Data += _boundObject_Data;
            }
        }

        private double _height;

        private double _width;

        private JavascriptBoundObject _boundObject;

        /// <summary>
        /// 다음 view로 이동하거나 문서의 크기가 변경된 경우 화면이 회전한 경우에, 문서의 높이 * 너비가 변경되고, 연속적으로 일어나지 않으므로, 화면 변경 완료 시간을 예측할 수 있음.
        /// 문구의 높이와 너비가 변경되는 이벤트를 시간 간격으로 처리해서 변경 중에는 이벤트가 발생하지 않도록 한다.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _boundObject_Data(object sender, JavascriptBoundEventArgs e)
        {
            if (e != null && e.PageRect != null && e.DataType == BoundDataType.PAGERECT)
            {
                // The first rectangle only records its size. From the second on, a height or width
                // that differs from the previous report finishes immediately. Example with 500 ms:
                // 800x1000 at 0 ms, then 800x1000 at 200 ms, restarts the wait and Finished fires
                // near 700 ms, whereas a 1000x800 report at 200 ms would finish at once.
                if (!_isPainting)
                {
                    _isPainting = true;
                }
                else if (!_eventFired)
                {
                    if (_height != e.PageRect.Height || _width != e.PageRect.Width)
                    {
                        OnFinished(sender, e);
                    }
                }

                _height = e.PageRect.Height;
                _width = e.PageRect.Width;

                StartTimer();
            }
        }

        private void StartTimer()
        {
            // A fresh timer replaces the old one on every report. StopTimer detaches and stops the
            // old one first, so its pending tick cannot fire.
            StopTimer();

            _timer = new DispatcherTimer(_interval, DispatcherPriority.Render, PaintEventTimer_Tick, _dispatcher);

            _timer.Start();
        }

        private void StopTimer()
        {
            if (_timer != null)
            {
                _timer.Tick -= PaintEventTimer_Tick;
                _timer.Stop();
                _timer = null;
            }
        }

        private void PaintEventTimer_Tick(object sender, EventArgs e)
        {
            OnFinished(sender, e);
        }

        private void _browser_Paint(object sender, PaintEventArgs e)
        {
            if (!_eventFired)
            {
                _browser.ExecuteScript("plugin.postMessage( { type : 'getPageScreenRect', page : 0 }, '*')");
            }
        }

        private Dispatcher _dispatcher;

        private void OnFinished(object sender, EventArgs e)
        {
            // This is one-shot: the flag is set before the timer is stopped and Finished is
            // raised, so repeat ticks, late reports or a re-entrant call from a Finished handler
            // do nothing.
            if (!_eventFired)
            {
                _boundObject.Data -= _boundObject_Data;
                _browser.Paint -= _browser_Paint;

                _eventFired = true;

                StopTimer();

                Finished?.Invoke(sender, e);
            }
        }

        public void Dispose()
        {
            // Removes both subscriptions and the timer without raising Finished.
            _boundObject.Data -= _boundObject_Data;
            _browser.Paint -= _browser_Paint;
            StopTimer();
        }
    }
}
