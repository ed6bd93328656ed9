/*
 * Registration dialog that creates its own RegisterViewModel in the current language and fills
 * every title, text, hint and button from LanguageManager, again on each language change until the
 * window closes. The passwords are copied from the PasswordBoxes into the view model just before
 * the register command runs. When the view model reports success, DialogResult becomes true and
 * the window closes; callers read the outcome through RegistrierungErfolgreich.
 */
using System.ComponentModel;
using System.Windows;
using DokuSuche.Helpers;
using DokuSuche.Services;
using DokuSuche.ViewModels;

namespace DokuSuche.Views
{
    public partial class RegisterWindow : Window
    {
        private readonly RegisterViewModel _viewModel;

        public RegisterWindow(ApiClient apiClient)
        {
            InitializeComponent();

            _viewModel = new RegisterViewModel(apiClient)
            {
                Language = LanguageManager.Instance.CurrentLanguage
            };
            DataContext = _viewModel;
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;

            // Called once now for the starting texts; the handler below covers only later changes.
            UpdateUI();
            // Dispatcher.Invoke runs UpdateUI on this window's thread, whichever thread raises the
            // language event.
            Action<string> beiSprachwechsel = _ => Dispatcher.Invoke(UpdateUI);
            LanguageManager.LanguageChanged += beiSprachwechsel;
            // The event is static: a closed window stops listening.
            Closed += (s, e) => LanguageManager.LanguageChanged -= beiSprachwechsel;
        }

        public bool RegistrierungErfolgreich => _viewModel.RegistrierungErfolgreich;

        private void UpdateUI()
        {
            var lm = LanguageManager.Instance;

            Title = lm.Get("reg.window_title");
            HeadingText.Text = lm.Get("reg.heading");
            SubtitleText.Text = lm.Get("reg.subtitle");

            MaterialDesignThemes.Wpf.HintAssist.SetHint(VornameTextBox, lm.Get("reg.hint_firstname"));
            MaterialDesignThemes.Wpf.HintAssist.SetHint(NachnameTextBox, lm.Get("reg.hint_lastname"));
            MaterialDesignThemes.Wpf.HintAssist.SetHint(EmailTextBox, lm.Get("reg.hint_email"));
            MaterialDesignThemes.Wpf.HintAssist.SetHint(PasswordBox, lm.Get("reg.hint_password"));
            MaterialDesignThemes.Wpf.HintAssist.SetHint(PasswordWiederholenBox, lm.Get("reg.hint_password2"));

            RegisterButton.Content = lm.Get("reg.btn_register");
            TermsText.Text = lm.Get("reg.terms");
            AlreadyText.Text = lm.Get("reg.already");
            ToLoginButton.Content = lm.Get("reg.to_login");
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Both checks are needed: the property name alone would also match a change back to
            // false.
            if (e.PropertyName == nameof(RegisterViewModel.RegistrierungErfolgreich) && _viewModel.RegistrierungErfolgreich)
            {
                // DialogResult can be set only on a window opened with ShowDialog; on any other
                // window WPF throws InvalidOperationException.
                DialogResult = true;
                Close();
            }
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            // The passwords are copied here because a PasswordBox cannot be bound.
            _viewModel.Password = PasswordBox.Password;
            _viewModel.PasswordWiederholen = PasswordWiederholenBox.Password;
            _viewModel.RegisterCommand.Execute(null);
        }

        /// <summary>
        /// Closing this way leaves DialogResult unset, so ShowDialog returns false.
        /// </summary>
        private void ToLoginButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
