using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Dratato.Rfid.UI
{
    /// <summary>
    /// Application : démarre sur la page principale.
    /// </summary>
    public sealed partial class App : Application
    {
        /// <summary>
        /// Initialise une nouvelle instance de la classe <see cref="App" />.
        /// </summary>
        public App()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Affiche la page principale dans la fenêtre de l'application, puis active celle-ci.
        /// </summary>
        /// <param name="e">Argument d'événement.</param>
        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            var rootFrame = Window.Current.Content as Frame;
            if (rootFrame == null)
            {
                rootFrame = new Frame();
                Window.Current.Content = rootFrame;
            }

            if (rootFrame.Content == null)
            {
                rootFrame.Navigate(typeof(MainPage), e.Arguments);
            }

            Window.Current.Activate();
        }
    }
}
