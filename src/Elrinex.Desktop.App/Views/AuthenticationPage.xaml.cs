using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Elrinex.Desktop.App.Converters;
using Elrinex.Desktop.App.ViewModels;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.App.Views;

/// <summary>
/// Authentication page for activation and deactivation.
/// </summary>
public partial class AuthenticationPage
{
    private readonly AuthenticationPageViewModel _viewModel;
    private readonly IconKeyToImageSourceConverter _iconConverter = new();

    public AuthenticationPage()
    {
        // DataContext is set before InitializeComponent, so bindings created while the XAML loads
        // already resolve against the view model.
        _viewModel = App.GetService<AuthenticationPageViewModel>();
        _viewModel.View = this;
        DataContext = _viewModel;

        InitializeComponent();
        // Assigned after InitializeComponent, so this height takes precedence over any height
        // given in XAML.
        Height = 412;

        // This wrapper is to avoid calling the private method directly. The ViewModel should operate without knowledge of the view.
        _viewModel.FocusWorkspaceIdTextBox = () => FocusWorkspaceIdTextBox();

        Loaded += AuthenticationPage_Loaded;
    }

    private void AuthenticationPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Focus moves only when the activation view is showing. Any other DataContext leaves focus
        // where it is.
        if (DataContext is AuthenticationPageViewModel { IsActivatePageVisible: true } viewModel)
        {
            FocusWorkspaceIdTextBox();
        }
    }
    private void FocusWorkspaceIdTextBox()
    {
        #pragma warning disable S2696

        AuthenticationPage__WorkspaceIdTextBox.Focus();

        #pragma warning restore S2696
    }

    private void AuthenticationPage__WorkspaceIdTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A change counts as a paste only when it added text and the whole box now equals the
        // clipboard text.
        var isPaste = e.Changes.Any(change => change.AddedLength > 0 && IsTextPasted((TextBox)sender));

        // The length of the added text is greater than 0, so text was pasted.
        if (isPaste)
        {
            var textBox = (TextBox)sender;
            // Example: "ab12-cd-3" gives "ab12" and "cd-3". Text with no dash gives one part, and
            // nothing changes.
            var parts = textBox.Text.Split(['-'], 2); // 2 specifies that the string will be split at the first dash only

            // If two parts are created, split WorkspaceId into 2 fields; otherwise, paste is not valid, and do nothing.
            if (parts.Length == 2)
            {
                // Assigning Text raises this handler again. The box no longer equals the
                // clipboard, so the nested call does nothing.
                textBox.Text = parts[0];
                AuthenticationPage__UserIdTextBox.Text = parts[1];

                // Update to view model after the new UserId text is pasted in
                ForceUpdateTheBindings();
                // Assigning Text puts the caret at the start, so it is moved to the end of each
                // box.
                textBox.CaretIndex = textBox.Text.Length;
                AuthenticationPage__UserIdTextBox.CaretIndex = AuthenticationPage__UserIdTextBox.Text.Length;
            }
        }
    }

    private static bool IsTextPasted(TextBox textBox)
    {
        // Copying only text to clipboard then clicking ctrl+v should be treated as text paste.
        // Using !string.IsNullOrEmpty(newText) instead would not allow the user to paste the same content twice.
        //   \\-> ||copy "onetime-code123"|| -> ctrl+v -> ctrl+v (expected) -> do nothing (but caret stays on second box)
        return Clipboard.ContainsText() && textBox.Text == Clipboard.GetText();
    }

    private void AuthenticationPage__WorkspaceIdTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is AuthenticationPageViewModel viewModel && viewModel.ActivateKeyCommand.CanExecute(ActivationMechanism.UserKey))
            {
                // Both boxes are pushed before Execute, so the command sees their current text
                // even though focus has not left the box.
                ForceUpdateTheBindings();
                viewModel.ActivateKeyCommand.Execute(ActivationMechanism.UserKey);
            }
        }
    }

    private void AuthenticationPage__UserIdTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is AuthenticationPageViewModel viewModel && viewModel.ActivateKeyCommand.CanExecute(ActivationMechanism.UserKey))
            {
                // Same as for the WorkspaceId box: push both boxes first, then run the command.
                ForceUpdateTheBindings();
                viewModel.ActivateKeyCommand.Execute(ActivationMechanism.UserKey);
            }
        }
    }

    /// <summary>
    /// This wrapper was created to handle the UserId text changes when changing the WorkspaceId text via CtrlV.
    /// Once the View model behavior is corrected, this wrapper will be deprecated.
    /// </summary>
    private void AuthenticationPage__UserIdTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // This also runs when the paste split fills this box, pushing both boxes at once.
        ForceUpdateTheBindings();
    }

    /// <summary>
    /// This wrapper was created to force update the UserId and WorkspaceId textbox to the view model.
    /// This is to address the issue of the Enter key or the pasting of the UserId from the WorkspaceId textbox.
    /// This also fixes the issue where the shortened UserId does not update the view model.
    /// Once the View model behavior is corrected, this wrapper will be deprecated,
    ///     thus the updates should no longer need to be forced.
    /// </summary>
    private void ForceUpdateTheBindings()
    {
        // A box without a Text binding returns null and is skipped.
        AuthenticationPage__WorkspaceIdTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        AuthenticationPage__UserIdTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }
}
