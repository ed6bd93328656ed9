/*
 * Code-behind for the login dialog. LoginViewModel is the DataContext, and the window watches its
 * PropertyChanged: a successful login closes the dialog with DialogResult true, and a non-blank
 * error message shows the error border. The password is copied from the PasswordBox into the view
 * model before each LoginCommand call. Every visible text comes from LanguageManager and is
 * refreshed when the language changes. Closing without a successful login sets DialogResult to
 * false.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DokuSuche.Helpers;
using DokuSuche.Services;
using DokuSuche.ViewModels;

namespace DokuSuche.Views
{
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel _viewModel;
        /// <summary>
        /// True while InitLanguageComboBox fills the combo box, so setting SelectedIndex from code
        /// does not trigger SetLanguage.
        /// </summary>
        private bool _suppressLangChange;

        public LoginWindow(ApiClient apiClient, TokenManager tokenManager)
        {
            InitializeComponent();

            _viewModel = new LoginViewModel(apiClient);
            DataContext = _viewModel;

            // Subscribed before any login can run, so success and error changes always reach
            // ViewModel_PropertyChanged.
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;

            // LanguageManager initialisieren
            LanguageManager.Instance.Initialize();

            // Sprach-ComboBox befüllen
            InitLanguageComboBox();

            // UI-Texte befüllen
            UpdateUI();

            // Sprachwechsel-Event abonnieren
            Action<string> beiSprachwechsel = _ => Dispatcher.Invoke(UpdateUI);
            // The handler is kept in a local variable so that the Closed handler can remove the
            // same delegate instance; Dispatcher.Invoke runs UpdateUI on this window's UI thread.
            LanguageManager.LanguageChanged += beiSprachwechsel;
            // The event is static: a closed window stops listening.
            Closed += (s, e) => LanguageManager.LanguageChanged -= beiSprachwechsel;

            // Focus is deferred to Loaded, when the text box belongs to the displayed window.
            Loaded += (s, e) => EmailTextBox.Focus();
        }

        public bool LoginErfolgreich => _viewModel.LoginErfolgreich;

        // =====================================================================
        // LANGUAGE
        // =====================================================================

        private void InitLanguageComboBox()
        {
            _suppressLangChange = true;
            // The projection keeps the order of LanguageManager.Languages, so a combo index maps
            // straight back to the same language entry in SelectionChanged.
            var items = LanguageManager.Languages
                .Select(l => new { Flag = l.Flag, Name = l.Name, Code = l.Code })
                .ToList();
            LanguageComboBox.ItemsSource = items;

            // Aktuell gezeigte Sprache auswählen
            var current = LanguageManager.Instance.CurrentLanguage;
            // FindIndex returns -1 when the current code is not listed, which leaves nothing
            // selected; if the current code is second in the array, the index is 1.
            LanguageComboBox.SelectedIndex = Array.FindIndex(
                LanguageManager.Languages, l => l.Code == current);

            _suppressLangChange = false;
        }

        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made during initialization and the -1 index of an empty selection.
            if (_suppressLangChange || LanguageComboBox.SelectedIndex < 0) return;
            var selected = LanguageManager.Languages[LanguageComboBox.SelectedIndex].Code;
            LanguageManager.Instance.SetLanguage(selected);
            UpdateUI();
        }

        /// <summary>
        /// Reads each text by its key; runs at construction, after a combo selection and on every
        /// LanguageChanged.
        /// </summary>
        private void UpdateUI()
        {
            var lm = LanguageManager.Instance;

            // Fenstertitel
            Title = lm.Get("login.window_title");

            // Untertitel
            SubtitleText.Text = lm.Get("login.subtitle");

            // Platzhalter der TextBoxen
            MaterialDesignThemes.Wpf.HintAssist.SetHint(EmailTextBox, lm.Get("login.hint_email"));
            MaterialDesignThemes.Wpf.HintAssist.SetHint(PasswordBox, lm.Get("login.hint_password"));

            // Checkbox & Buttons
            StayLoggedInCheckBox.Content        = lm.Get("login.stay_logged_in");
            OfflineButton.Content               = lm.Get("login.btn_offline");
            OfflineButton.ToolTip               = lm.Get("login.tooltip_offline");
            LoginBtnText.Text                   = lm.Get("login.btn_login");
            LoginBtnLoadingText.Text            = lm.Get("login.btn_loading");

            // "Neu hier?"-Zeile
            NewHereText.Text                    = lm.Get("login.new_here");
            RegisterLinkButton.Content          = lm.Get("login.register_link");
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts only when the flag has become true.
            if (e.PropertyName == nameof(LoginViewModel.LoginErfolgreich) && _viewModel.LoginErfolgreich)
            {
                DialogResult = true;
                Close();
            }

            if (e.PropertyName == nameof(LoginViewModel.Fehlermeldung))
            {
                // A null, empty or whitespace-only message collapses the border.
                ErrorBorder.Visibility = string.IsNullOrWhiteSpace(_viewModel.Fehlermeldung)
                    ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the e-mail field moves on to the password instead of submitting.
            if (e.Key == Key.Enter) PasswordBox.Focus();
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // PasswordBox.Password cannot be bound in WPF, so it is copied into the view model
                // right before the command runs.
                _viewModel.Password = PasswordBox.Password;
                _viewModel.LoginCommand.Execute(null);
            }
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.Password = PasswordBox.Password;
            _viewModel.LoginCommand.Execute(null);
        }

        /// <summary>
        /// Setzt beim Schließen DialogResult auf false,
        /// falls der Nutzer nicht eingeloggt ist.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // The check skips the assignment after a success and when the result is already false,
            // for example when the user closes the window from the title bar.
            if (!_viewModel.LoginErfolgreich && DialogResult != false)
                DialogResult = false;
        }

        /// <summary>
        /// Setting DialogResult closes the dialog with false, the same result as cancelling the
        /// login.
        /// </summary>
        private void OfflineButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void RegistrierenButton_Click(object sender, RoutedEventArgs e)
        {
            // Expects an ApiClient stored under the "ApiClient" key of the application properties.
            var registerWindow = new RegisterWindow((ApiClient)Application.Current.Properties["ApiClient"])
            {
                Owner = this
            };

            // Both the dialog result and the registration flag must be true before the success
            // message is shown.
            if (registerWindow.ShowDialog() == true && registerWindow.RegistrierungErfolgreich)
            {
                var lm = LanguageManager.Instance;
                MessageBox.Show(
                    lm.Get("reg.success_msg"),
                    lm.Get("reg.success_title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Pre-fills the login e-mail with the address that was just registered.
                if (registerWindow.DataContext is RegisterViewModel vm)
                    _viewModel.Email = vm.Email;
            }
        }
    }
}
