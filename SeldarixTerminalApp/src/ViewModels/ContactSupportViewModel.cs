/*
 * Backs a support-message form whose Subject and Message are edited by the view. SendCommand runs
 * SendAsync, which validates the trimmed text and then posts it through the api client. The
 * payload carries the topic, the page and device diagnostics. IsSending blocks a second send and
 * disables both commands meanwhile. Failures land in ErrorMessage, while success passes the
 * server's confirmation to Sent.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Drives the "Contact us / support" dialog. Collects a subject and message and posts them,
/// together with the terminal's identity and diagnostics, to the api server.
/// </summary>
public class ContactSupportViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly ISettingsService _settings;
    private readonly string? _topic;
    private readonly string _page;

    public ContactSupportViewModel(
        SeldarixApiClient api,
        ISettingsService settings,
        string? topic,
        string defaultSubject,
        string page)
    {
        _api = api;
        _settings = settings;
        _topic = topic;
        _page = page;
        _subject = defaultSubject;

        // The task from SendAsync is discarded, so it catches every exception itself; both
        // commands report unavailable while a send is in progress.
        SendCommand = new RelayCommand(_ => _ = SendAsync(), _ => !IsSending);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(), _ => !IsSending);
    }

    /// <summary>Raised with the server's confirmation text once the message has been submitted.</summary>
    public Action<string>? Sent;

    /// <summary>Raised when the user dismisses the dialog without sending.</summary>
    public Action? Cancelled;

    public ICommand SendCommand { get; }
    public ICommand CancelCommand { get; }

    private string _subject;
    public string Subject
    {
        get => _subject;
        set
        {
            // The field's error clears only when the value actually changes; it is computed again
            // only on the next send, not while typing.
            if (SetProperty(ref _subject, value))
                SubjectError = "";
        }
    }

    private string _message = "";
    public string Message
    {
        get => _message;
        set
        {
            if (SetProperty(ref _message, value))
                MessageError = "";
        }
    }

    private string _subjectError = "";
    public string SubjectError
    {
        get => _subjectError;
        private set
        {
            // HasSubjectError is derived from the backing field, so its change notice must be
            // raised by hand here.
            if (SetProperty(ref _subjectError, value))
                OnPropertyChanged(nameof(HasSubjectError));
        }
    }
    public bool HasSubjectError => _subjectError.Length > 0;

    private string _messageError = "";
    public string MessageError
    {
        get => _messageError;
        private set
        {
            if (SetProperty(ref _messageError, value))
                OnPropertyChanged(nameof(HasMessageError));
        }
    }
    public bool HasMessageError => _messageError.Length > 0;

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }
    public bool HasError => _errorMessage.Length > 0;

    private bool _isSending;
    public bool IsSending
    {
        get => _isSending;
        private set => SetProperty(ref _isSending, value);
    }

    /// <summary>Client-side checks — set the per-field messages.</summary>
    private bool Validate()
    {
        // Lengths are measured after trimming, so "  ab  " counts as 2 and fails; both fields are
        // checked on every send so both messages can show at once.
        SubjectError = Subject.Trim().Length < 3 ? "Subject must be at least 3 characters" : "";
        MessageError = Message.Trim().Length < 10 ? "Message must be at least 10 characters" : "";
        return !HasSubjectError && !HasMessageError;
    }

    private async Task SendAsync()
    {
        // Returns at once when a send is already awaiting the server or validation fails.
        if (IsSending || !Validate()) return;
        IsSending = true;
        // Clears the previous attempt's error before trying again.
        ErrorMessage = "";
        try
        {
            var settings = _settings.Settings;
            // Subject and Message are sent trimmed; the device name falls back to the machine name
            // when the enrolled name is null or empty.
            var confirmation = await _api.ContactSupportAsync(new
            {
                Subject = Subject.Trim(),
                Message = Message.Trim(),
                Topic = _topic,
                Source = "desktop_terminal",
                Diagnostics = new
                {
                    AppVersion = AppVersion.Current,
                    DeviceName = string.IsNullOrEmpty(settings.EnrolledDeviceName)
                        ? Environment.MachineName
                        : settings.EnrolledDeviceName,
                    TerminalName = settings.EnrolledTerminalName,
                    Os = Environment.OSVersion.VersionString,
                    Page = _page,
                },
            });
            // Sent is raised only once the server has returned its confirmation text.
            Sent?.Invoke(confirmation);
        }
        catch (SeldarixApiException e)
        {
            // Api errors show the exception's own message, while any other failure, such as a
            // network error, gets a fixed text.
            ErrorMessage = e.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server to send your message.";
        }
        finally
        {
            // Runs after both success and failure, so the commands become available again.
            IsSending = false;
        }
    }
}
