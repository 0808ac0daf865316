/*
 * Shows trace output in a RichTextBlock, adding each written message as its own paragraph colored
 * by trace event type. TraceEvent sets the shared current brush and calls WriteLine, which calls
 * Write; Write runs directly on the UI thread or queues the work to it, then TraceEvent resets the
 * brush to black. While the auto-scroll check box is checked, each added paragraph restarts a 0.1
 * second timer whose tick scrolls to the end, so a burst of messages scrolls only once.
 */
using System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;

namespace Dratato.Rfid.UI
{
    internal sealed class TextBoxTraceListener : System.Diagnostics.TraceListener
    {
        public TextBoxTraceListener(RichTextBlock richTextBlock, ScrollViewer scrollViewer, CheckBox scrollAutoCheckBox)
        {
            if (richTextBlock == null)
                throw new ArgumentNullException("richTextBlock");
            if (scrollViewer == null)
                throw new ArgumentNullException("scrollViewer");
            if (scrollAutoCheckBox == null)
                throw new ArgumentNullException("scrollAutoCheckBox");
            this.RichTextBlock = richTextBlock;
            this._scrollViewer = scrollViewer;
            this._scrollAutoCheckBox = scrollAutoCheckBox;

            _currentForeground = _otherBrush;

            _scrollTimer.Interval = TimeSpan.FromSeconds(0.1);
            _scrollTimer.Tick += _scrollTimer_Tick;
        }

        public RichTextBlock RichTextBlock { get; }

        /// <summary>
        /// Being async void, a call from another thread returns at the await, so the text can
        /// appear after Write has returned.
        /// </summary>
        public sealed override async void Write(string message)
        {
            if (RichTextBlock.Dispatcher.HasThreadAccess)
            {
                Write(message, _currentForeground);
            }
            else
            {
                // The brush is copied now because TraceEvent's finally resets the field to black
                // before the queued lambda runs.
                var foreground = _currentForeground; // If dispatched keep the current color
                await RichTextBlock.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => { Write(message, foreground); });
            }
        }
        /// <summary>
        /// Runs only on the UI thread; a new Paragraph is made on every call, so WriteLine's "\r\n"
        /// only adds a break inside that paragraph.
        /// </summary>
        private void Write(string message, Brush foreground)
        {
            var blocks = RichTextBlock.Blocks;
            var paragraph = new Paragraph { Foreground = foreground };
            var inlines = paragraph.Inlines;
            var run = new Run { Text = message };
            inlines.Add(run);
            blocks.Add(paragraph);

            if (_scrollAutoCheckBox.IsChecked == true)
            {
                // Stopping then starting restarts the interval: messages at 0, 50 and 90 ms give a
                // single scroll at about 190 ms.
                _scrollTimer.Stop();
                _scrollTimer.Start();
            }
        }

        private void _scrollTimer_Tick(object sender, object e)
        {
            _scrollTimer.Stop();
            // Asking for the largest vertical offset brings the view to the bottom of the content.
            _scrollViewer.ChangeView(null, double.MaxValue, null);
        }

        public sealed override void WriteLine(string message)
        {
            Write(message + "\r\n");
        }

        public sealed override void TraceEvent(System.Diagnostics.TraceEventCache eventCache, string source, System.Diagnostics.TraceEventType eventType, int id, string message)
        {
            // Types with no branch, such as Critical, fall through to black.
            if (eventType == System.Diagnostics.TraceEventType.Verbose)
                _currentForeground = _verboseBrush;
            else if (eventType == System.Diagnostics.TraceEventType.Information)
                _currentForeground = _informationBrush;
            else if (eventType == System.Diagnostics.TraceEventType.Warning)
                _currentForeground = _warningBrush;
            else if (eventType == System.Diagnostics.TraceEventType.Error)
                _currentForeground = _errorBrush;
            else
                _currentForeground = _otherBrush;

            // The finally restores black even if WriteLine throws, so later plain Write calls are
            // not tinted.
            try
            {
                WriteLine(message);
            }
            finally
            {
                _currentForeground = _otherBrush;
            }
        }

        private readonly static Brush _verboseBrush = new SolidColorBrush(Colors.Gray);
        private readonly static Brush _informationBrush = new SolidColorBrush(Colors.DarkBlue);
        private readonly static Brush _warningBrush = new SolidColorBrush(Colors.DarkOrange);
        private readonly static Brush _errorBrush = new SolidColorBrush(Colors.DarkRed);
        private readonly static Brush _otherBrush = new SolidColorBrush(Colors.Black);

        private readonly DispatcherTimer _scrollTimer = new DispatcherTimer();
        private readonly ScrollViewer _scrollViewer;
        private readonly CheckBox _scrollAutoCheckBox;
        /// <summary>
        /// Shared between TraceEvent and Write; it holds a level color only while TraceEvent runs.
        /// </summary>
        private Brush _currentForeground;
    }
}
