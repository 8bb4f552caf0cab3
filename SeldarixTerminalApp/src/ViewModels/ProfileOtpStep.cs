using System.Windows;
using System.Windows.Input;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Reusable Send-code → Code step. AccountSettingsViewModel instantiates two —
/// one bound to the email block, one to the password block.
/// </summary>
public sealed class ProfileOtpStep : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly string _purpose;
    private readonly Action<string, ToastSeverity> _toast;
    private bool _isSending;
    private bool _isSent;
    private string _sentTo = "";
    private string _code = "";
    private string _codeError = "";

    public ProfileOtpStep(SeldarixApiClient api, string purpose, Action<string, ToastSeverity> toast)
    {
        _api = api;
        _purpose = purpose;
        _toast = toast;

        // Send stays enabled after a code is sent, so the merchant can ask for a new one.
        SendCommand = new AsyncRelayCommand(_ => SendAsync(), _ => !IsSending);
    }

    public ICommand SendCommand { get; }

    public bool IsSending
    {
        get => _isSending;
        private set
        {
            if (SetProperty(ref _isSending, value))
            {
                OnPropertyChanged(nameof(SendText));
            }
        }
    }

    public string SendText => IsSending ? "Sending…" : "Send code";

    public bool IsSent
    {
        get => _isSent;
        private set => SetProperty(ref _isSent, value);
    }

    public string SentTo
    {
        get => _sentTo;
        private set
        {
            if (SetProperty(ref _sentTo, value))
            {
                OnPropertyChanged(nameof(HasSentTo));
            }
        }
    }

    /// <summary>
    /// Reads the field directly; SentTo's setter raises the change notification.
    /// </summary>
    public bool HasSentTo => _sentTo.Length > 0;

    /// <summary>6-digit code typed by the merchant.</summary>
    public string Code
    {
        get => _code;
        set
        {
            if (SetProperty(ref _code, value))
            {
                CodeError = "";
            }
        }
    }

    /// <summary>Inline code error; reset on edit.</summary>
    public string CodeError
    {
        get => _codeError;
        private set
        {
            if (SetProperty(ref _codeError, value))
            {
                OnPropertyChanged(nameof(HasCodeError));
            }
        }
    }

    /// <summary>True while this field shows a validation error.</summary>
    public bool HasCodeError => _codeError.Length > 0;

    /// <summary>
    /// Shared code rule used by the account controller's own submit validation.
    /// Surfaces the error inline and returns whether the code is valid.
    /// </summary>
    public bool ValidateCode()
    {
        var code = Code.Trim();
        // Checked on trimmed text: exactly 6 characters, then ASCII 0 to 9 only, so full-width or
        // other Unicode digits fail. The length error takes precedence.
        CodeError = code.Length != 6
            ? "Code must be 6 digits"
            : !code.All(char.IsAsciiDigit)
                ? "Digits only"
                : "";
        return !HasCodeError;
    }

    /// <summary>
    /// Returns the step to its fresh state — typed code and inline code error
    /// cleared and the step back to step 1.
    /// </summary>
    public void Reset()
    {
        Code = "";
        // Setting Code does not raise a change when it is already empty, so the error is cleared
        // explicitly too.
        CodeError = "";
        SentTo = "";
        IsSent = false;
    }

    private async Task SendAsync()
    {
        IsSending = true;
        try
        {
            var result = await _api.RequestProfileOtpAsync(_purpose);
            SentTo = result.SentTo;
            // SentTo is set before IsSent, so views that show the address once sent get a filled
            // value.
            IsSent = true;
            _toast(
                string.IsNullOrWhiteSpace(result.Message) ? "Verification code sent." : result.Message,
                ToastSeverity.Success);
        }
        catch (SeldarixApiException ex)
        {
            _toast(ex.Message, ToastSeverity.Error);
        }
        catch (Exception)
        {
            _toast("Couldn't reach the server to send the code.", ToastSeverity.Error);
        }
        finally
        {
            IsSending = false;
            // Prompts WPF to re-query CanExecute, so the parent's Update commands, gated on
            // IsSent, refresh once sending ends.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
