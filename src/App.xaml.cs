/*
 * Starts the UWP app by loading its XAML-declared resources in the constructor, then, on launch,
 * putting a Frame in the window and navigating it to MainPage with the launch arguments.
 */
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Pulse_Oximeter_Bluetooth_Connect_2
{
    sealed partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows MainPage in the app's window when the app is launched.
        /// </summary>
        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            // The cast gives null when the window is empty or holds something other than a Frame,
            // and either case gets a new Frame.
            Frame rootFrame = Window.Current.Content as Frame;
            if (rootFrame == null)
            {
                rootFrame = new Frame();
                Window.Current.Content = rootFrame;
            }

            // Navigating only into an empty frame keeps the page that is already showing if launch
            // runs again.
            if (rootFrame.Content == null)
            {
                rootFrame.Navigate(typeof(MainPage), e.Arguments);
            }
            Window.Current.Activate();
        }
    }
}
