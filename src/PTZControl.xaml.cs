/*
 * Turns left-button presses and releases on the control's arrow and zoom elements into two public
 * events, so a host can start an action when a button goes down and stop it when the button comes
 * up. Each of the six direction and zoom elements feeds both events. RemoteToggle feeds only the
 * release event. Subscribers tell the elements apart by the sender argument.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Effects;

using System.Windows.Input;

using System.Windows.Controls.Primitives;

using ucplugin.lync;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace ucplugin
{
    /// <summary>
    /// Interaction logic for PTZControl.xaml
    /// </summary>
    public partial class PTZControl : UserControl
    {
        /// <summary>
        /// Raised on left-button press over any of the six arrow or zoom elements; with no
        /// subscriber the press is simply ignored.
        /// </summary>
        public event RoutedEventHandler MyMouseDownClick;
        /// <summary>
        /// Raised on left-button release over those six elements and over RemoteToggle.
        /// </summary>
        public event RoutedEventHandler MyMouseUpClick;
        public PTZControl()
        {
            InitializeComponent();

            // Passing true as handledEventsToo makes the handler run even after the element has
            // marked the event handled. WPF buttons mark MouseLeftButtonDown handled while
            // processing a click, so a plain subscription would miss presses.
            UpArrow.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseLeftButtonDownClick), true);
            UpArrow.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseLeftButtonUpClick), true);
            DownArrow.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseLeftButtonDownClick), true);
            DownArrow.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseLeftButtonUpClick), true);
            LeftArrow.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseLeftButtonDownClick), true);
            LeftArrow.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseLeftButtonUpClick), true);
            RightArrow.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseLeftButtonDownClick), true);
            RightArrow.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseLeftButtonUpClick), true);
            ZoomOut.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseLeftButtonDownClick), true);
            ZoomOut.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseLeftButtonUpClick), true);
            ZoomIn.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseLeftButtonDownClick), true);
            ZoomIn.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseLeftButtonUpClick), true);

            // RemoteToggle gets only the release handler, so it raises MyMouseUpClick and never
            // MyMouseDownClick.
            RemoteToggle.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseLeftButtonUpClick), true);
        }

        /// <summary>
        /// The sender is the element the handler was attached to (for example UpArrow), and it is
        /// passed on unchanged so subscribers can work out which direction or zoom was pressed.
        /// </summary>
        public void OnMouseLeftButtonDownClick(object sender, MouseButtonEventArgs e)
        {
            // Update MouseDown Event
            if (MyMouseDownClick != null)
            {
                MyMouseDownClick(sender, e);
            }
        }

        /// <summary>
        /// Pairs with OnMouseLeftButtonDownClick: a subscriber sees the same sender on the release
        /// of a held button and can stop the action it started on the press.
        /// </summary>
        public void OnMouseLeftButtonUpClick(object sender, MouseButtonEventArgs e)
        {
            // Update MouseUp Event
            if (MyMouseUpClick != null)
            {
                MyMouseUpClick(sender, e);
            }
        }
    }
}
