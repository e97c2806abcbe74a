/*
 * Loads a localized license agreement from RTF into a rich text control, then walks the document
 * once to scale each run's font size and collect its hyperlinks in reading order. The collected
 * list later drives Tab navigation between links in the key handler, and link clicks bubble to one
 * handler that passes the URI to Process.Start and logs any failure. Up and Down keys scroll by a
 * fixed step using an offset this page tracks itself. Back returns to one of two pages, chosen by
 * a command-line argument.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using MelraVik.Helpers;

namespace MelraVik.Pages
{
    /// <summary>
    /// Displays a license agreement <see cref="UserAgreementPage"/>.
    /// </summary>
    public partial class UserAgreementPage : Page
    {
        /// <summary>
        /// Vertical distance moved per Up or Down key press, in the control's offset units.
        /// </summary>
        private const double _scrollAmount = 15;

        /// <summary>
        /// Depth-first walk in document order: the item gets the callback first if it is a
        /// TextElement, then its children are visited. Collections are never TextElements, so they
        /// are only descended into. A TextElement of any other kind, such as a Table, still gets
        /// the callback, but its children are not visited.
        /// </summary>
        private static void ForEachTextElement(object item, Action<TextElement> callback)
        {
            if (item is TextElement textElement)
            {
                callback(textElement);
            }

            // Hyperlink, Bold and Italic derive from Span, so a Hyperlink is reported above and
            // then each run inside it is reported here.
            if (item is Span span)
            {
                ForEachTextElement(span.Inlines, callback);
            }
            else if (item is Paragraph paragraph)
            {
                ForEachTextElement(paragraph.Inlines, callback);
            }
            else if (item is List list)
            {
                // Only each ListItem's blocks are passed on, so the ListItem elements themselves
                // never get the callback.
                foreach (ListItem listItem in list.ListItems)
                {
                    ForEachTextElement(listItem.Blocks, callback);
                }
            }
            else if (item is Section section)
            {
                ForEachTextElement(section.Blocks, callback);
            }
            else if (item is BlockCollection blockCollection)
            {
                foreach (Block block in blockCollection)
                {
                    ForEachTextElement(block, callback);
                }
            }
            else if (item is InlineCollection inlineCollection)
            {
                foreach (Inline inline in inlineCollection)
                {
                    ForEachTextElement(inline, callback);
                }
            }
            else if (item is FlowDocument document)
            {
                ForEachTextElement(document.Blocks, callback);
            }
        }

        /// <summary>
        /// Changed only by the key handler, so scrolling with the mouse or the scrollbar does not
        /// update it.
        /// </summary>
        private double _currentScrollOffset = 0.0;
        /// <summary>
        /// Filled once in the constructor in walk order; the Tab handler moves through it by index.
        /// </summary>
        private List<Hyperlink> _hyperlinks = new List<Hyperlink>();
        private MainWindow _window;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserAgreementPage"/> class.
        /// </summary>
        public UserAgreementPage(MainWindow window)
        {
            _window = window;
            _window.ChangeImage(null, string.Empty);

            Loaded += (sender, e) =>
            {
                _window.SetInitialPageFocus(BackButton, UserAgreementTextBlock, keepFocusable: true);

                // Make sure that the scroll position is at the top after all events/refreshes settle.
                Application.Current?.Dispatcher.Invoke(UserAgreementTextBlock.ScrollToHome, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            };

            // Creates the named controls, so it must run before UserAgreementTextBlock is used
            // below; the Loaded handler above runs later.
            InitializeComponent();

            // The using block disposes the stream once the RTF has been read into the control
            // through its selection.
            using (var eulaStream = LocalizationHelper.Instance.GetEulaStream(CultureInfo.CurrentUICulture))
            {
                UserAgreementTextBlock.Selection.Load(eulaStream, DataFormats.Rtf);
            }

            // Adjust the font size
            ForEachTextElement(UserAgreementTextBlock.Document, textElement =>
            {
                // Only Runs are rescaled, not their parent Spans or Paragraphs, so no size is
                // scaled twice through inheritance. Reading FontSize gives the effective value,
                // and setting it stores the scaled value on the run.
                if (textElement is Run)
                {
                    textElement.FontSize = TextScaling.GetScaledFontSize(textElement.FontSize);
                }
                if (textElement is Hyperlink hyperlink)
                {
                    // Links are added in reading order, so Tab visits them from top to bottom.
                    _hyperlinks.Add(hyperlink);
                }
            });

            // The selection's text, as left by the RTF load, becomes the control's automation
            // name.
            UserAgreementTextBlock.SetValue(AutomationProperties.NameProperty, UserAgreementTextBlock.Selection.Text);
            // RequestNavigate bubbles up from each hyperlink, so one handler on the control serves
            // every link without wiring each one.
            UserAgreementTextBlock.AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(HandleRequestNavigate));
        }

        private static void HandleRequestNavigate(object sender, RequestNavigateEventArgs args)
        {
            // Marked handled before the launch is tried, so the event is not processed further
            // even if the launch fails.
            args.Handled = true;
            try
            {
                // The returned Process object is disposed at once, because the page keeps no
                // handle to the launched program.
                Process.Start(args.Uri.ToString()).Dispose();
            }
            catch (Exception ex)
            {
                TelemetryManager.Instance.LogException(new ExceptionFormatter(ex, PageType.UserAgreement));
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // This is the default destination; with the OS-update argument present, Back goes to
            // the OS-update success page instead.
            PageType nextPageType = PageType.AgreementAcceptance;

            if (CommandLineHelper.IsArgPresent(Constants.OsUpdateCommandLineArgIndicator))
            {
                nextPageType = PageType.OSUpdateSuccess;
            }

            _window.ChangePage(nextPageType, PageType.UserAgreement);
        }

        private void UserAgreementTextBlock_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    // The upper limit is extent minus viewport. For example, with extent 1000 and
                    // viewport 400 the limit is 600, and an offset of 590 passes the check and
                    // becomes 605.
                    if (_currentScrollOffset < UserAgreementTextBlock.ExtentHeight - UserAgreementTextBlock.ViewportHeight)
                    {
                        _currentScrollOffset += _scrollAmount;
                        UserAgreementTextBlock.ScrollToVerticalOffset(_currentScrollOffset);
                    }
                    break;

                case Key.Up:
                    // The check happens before the step, so an offset of 10 passes it and becomes
                    // -5.
                    if (_currentScrollOffset > 0)
                    {
                        _currentScrollOffset -= _scrollAmount;
                        UserAgreementTextBlock.ScrollToVerticalOffset(_currentScrollOffset);
                    }
                    break;

                case Key.Tab:
                    // When there are no links, or focus is already on the last link (or the first,
                    // with Shift), e.Handled stays false and default Tab handling moves focus out
                    // of the control.
                    if (_hyperlinks.Any())
                    {
                        Hyperlink focusedLink = _hyperlinks.FirstOrDefault(hl => hl.IsKeyboardFocusWithin);
                        Hyperlink newHyperlink = null;

                        // Holding either Shift key reverses the direction.
                        bool isBackwards = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                        if (focusedLink != null)
                        {
                            int focusIndex = _hyperlinks.IndexOf(focusedLink);

                            if (isBackwards)
                            {
                                if (focusIndex > 0)
                                {
                                    newHyperlink = _hyperlinks[focusIndex - 1];
                                }
                            }
                            else
                            {
                                if (focusIndex < _hyperlinks.Count - 1)
                                {
                                    newHyperlink = _hyperlinks[focusIndex + 1];
                                }
                            }
                        }
                        else
                        {
                            // When no link has focus, Tab enters at the first link and Shift+Tab
                            // at the last.
                            newHyperlink = isBackwards ? _hyperlinks.Last() : _hyperlinks.First();
                        }

                        if (newHyperlink != null)
                        {
                            newHyperlink.Focus();
                            // Handled stops the control's own Tab processing, so focus lands on
                            // the chosen link.
                            e.Handled = true;
                        }
                    }
                    break;

                default:
                    break;
            }
        }
    }
}
