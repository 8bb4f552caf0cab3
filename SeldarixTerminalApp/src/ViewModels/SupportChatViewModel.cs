using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;
using Microsoft.Win32;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The floating "Chat with Seldarix" bubble and its expanding chat window.
/// Backed by the enrolled device's session, so nothing is sent about
/// outlet/account — just the message and light client details.
/// </summary>
public class SupportChatViewModel : ViewModelBase
{
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes. A file of exactly this size is accepted.
    /// </summary>
    public const long MaxImageBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Matching ignores case, so ".PNG" works. A path with no extension gives "" and is rejected.
    /// </summary>
    private static readonly Dictionary<string, string> ImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".webp"] = "image/webp",
        [".gif"] = "image/gif",
    };

    private readonly SeldarixApiClient _api;
    private readonly ISettingsService _settings;
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(10) };

    private bool _loadedOnce;
    private bool _refreshing;

    public ObservableCollection<SupportChatMessageItem> Messages { get; } = new();

    private bool _isOpen;
    private int _unread;
    private bool _isClosedThread;
    private bool _isLoading;
    private string _loadError = "";
    private string _draft = "";
    private bool _isSending;
    private string _sendError = "";

    // The image waiting to be sent with the next message — one at a time.
    private byte[]? _pendingBytes;
    private string? _pendingName;
    private string? _pendingType;
    private BitmapImage? _pendingPreview;

    public SupportChatViewModel(SeldarixApiClient api, ISettingsService settings)
    {
        _api = api;
        _settings = settings;
        _pollTimer.Tick += async (_, _) => await RefreshAsync();
        SendCommand = new AsyncRelayCommand(_ => SendAsync(), _ => CanSend);
        AttachCommand = new RelayCommand(_ => PickImage(), _ => !IsSending);
        RemoveImageCommand = new RelayCommand(_ => ClearPendingImage());
        CloseCommand = new RelayCommand(_ => Close());
        RetryCommand = new AsyncRelayCommand(_ => RefreshAsync());
    }

    public ICommand SendCommand { get; }
    public ICommand AttachCommand { get; }
    public ICommand RemoveImageCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand RetryCommand { get; }

    /// <summary>Raised with the sender name and a short preview when a new staff reply arrives after the first load.</summary>
    public event Action<string, string>? StaffReplyArrived;

    /// <summary>Fires after messages are appended, so the view can scroll.</summary>
    public event Action? MessagesAppended;

    public bool IsOpen
    {
        get => _isOpen;
        private set => SetProperty(ref _isOpen, value);
    }

    public int Unread
    {
        get => _unread;
        private set
        {
            if (!SetProperty(ref _unread, value)) return;
            OnPropertyChanged(nameof(HasUnread));
            OnPropertyChanged(nameof(UnreadText));
        }
    }

    public bool HasUnread => _unread > 0;

    /// <summary>
    /// From 10 unread upwards the badge always reads "9+".
    /// </summary>
    public string UnreadText => _unread > 9 ? "9+" : _unread.ToString();

    /// <summary>
    /// True when the conversation is closed: the operator still sees the history.
    /// </summary>
    public bool IsClosedThread
    {
        get => _isClosedThread;
        private set => SetProperty(ref _isClosedThread, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set { if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(ShowContent)); }
    }

    public string LoadError
    {
        get => _loadError;
        private set
        {
            if (!SetProperty(ref _loadError, value)) return;
            OnPropertyChanged(nameof(HasLoadError));
            OnPropertyChanged(nameof(ShowContent));
        }
    }

    public bool HasLoadError => _loadError.Length > 0;

    public bool ShowContent => !IsLoading && !HasLoadError;

    public bool IsEmpty => Messages.Count == 0;

    public string Draft
    {
        get => _draft;
        set { if (SetProperty(ref _draft, value)) OnPropertyChanged(nameof(CanSend)); }
    }

    public bool IsSending
    {
        get => _isSending;
        private set { if (SetProperty(ref _isSending, value)) OnPropertyChanged(nameof(CanSend)); }
    }

    public string SendError
    {
        get => _sendError;
        private set { if (SetProperty(ref _sendError, value)) OnPropertyChanged(nameof(HasSendError)); }
    }

    public bool HasSendError => _sendError.Length > 0;

    public BitmapImage? PendingPreview
    {
        get => _pendingPreview;
        private set
        {
            if (!SetProperty(ref _pendingPreview, value)) return;
            OnPropertyChanged(nameof(HasPendingImage));
            OnPropertyChanged(nameof(CanSend));
        }
    }

    public bool HasPendingImage => _pendingPreview != null;

    public string PendingName => _pendingName ?? "";

    /// <summary>
    /// A draft of only whitespace cannot be sent on its own. An attached image alone is enough.
    /// </summary>
    public bool CanSend => !IsSending && (Draft.Trim().Length > 0 || _pendingBytes != null);

    /// <summary>Show the bubble/window and load the thread.</summary>
    public void Open()
    {
        IsOpen = true;
        // Skeleton only for the very first load — after that refreshes are silent so
        // the thread never blanks.
        if (!_loadedOnce) IsLoading = true;
        _pollTimer.Start();
        // Not awaited. RefreshAsync handles its own errors and sets LoadError.
        _ = RefreshAsync();
    }

    public void Close()
    {
        IsOpen = false;
        _pollTimer.Stop();
    }

    private static string Preview(string? body)
    {
        var clean = body?.Trim();
        if (string.IsNullOrEmpty(clean)) return "Sent an image";
        // A 200-character body becomes its first 119 characters, trailing spaces removed, plus
        // "…", which is at most 120 characters.
        return clean.Length > 120 ? clean[..119].TrimEnd() + "…" : clean;
    }

    /// <summary>Stops polling entirely.</summary>
    public void Stop() => _pollTimer.Stop();

    /// <summary>
    /// Pull the current thread. Marks the thread read while the window is open.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Ticks every 10 seconds, Open and Retry can all land while a fetch is in flight.
        // Overlapping calls are dropped rather than queued, so two passes never append the same
        // ids twice.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            var result = await _api.GetSupportChatAsync();
            LoadError = "";
            IsClosedThread = result.Conversation?.Status == "closed";

            // Mutate the collection in place (append new ids) so the thread keeps
            // its scroll position during background polls.
            var known = Messages.Select(m => m.Id).ToHashSet();
            var fresh = result.Messages.Where(m => !known.Contains(m.Id)).ToList();
            foreach (var msg in fresh) Messages.Add(CreateItem(msg));
            if (fresh.Count > 0)
            {
                OnPropertyChanged(nameof(IsEmpty));
                MessagesAppended?.Invoke();

                // Hand a new staff reply to the caller. Skipped on the first load,
                // which only paints existing history. The last staff message in the
                // fresh page is the one reported.
                var latestStaff = fresh.LastOrDefault(m => m.IsStaff);
                if (_loadedOnce && latestStaff != null)
                    StaffReplyArrived?.Invoke(latestStaff.SenderName ?? "Seldarix Support", Preview(latestStaff.Body));
            }
            // Set only after a successful fetch. If the first load fails, the next successful load
            // still counts as the first, so it raises no StaffReplyArrived for old history.
            _loadedOnce = true;

            // The server count is shown first and cleared only after mark-read succeeds. If that
            // call throws, the badge keeps the server count.
            Unread = result.Unread;
            if (IsOpen && result.Unread > 0)
            {
                await _api.MarkSupportChatReadAsync();
                Unread = 0;
            }
        }
        catch (Exception ex)
        {
            // Once something has loaded, failures stay quiet (the badge just stays
            // as it was) — only the first load surfaces an error.
            if (!_loadedOnce)
            {
                // Network failures and timeouts get a fixed message. Any other exception shows its
                // own message text.
                LoadError = ex is HttpRequestException or TaskCanceledException
                    ? "Can't reach Seldarix right now. Check the connection and try again."
                    : ex.Message;
            }
        }
        finally
        {
            // Cleared on failure too, so the error replaces the skeleton instead of loading
            // forever.
            IsLoading = false;
            _refreshing = false;
        }
    }

    private SupportChatMessageItem CreateItem(SupportChatMessage m)
    {
        var item = new SupportChatMessageItem(m);
        // Fire-and-forget. The bubble shows at once and its Image is filled in later through
        // property change. A failed download leaves it without one.
        if (!string.IsNullOrEmpty(m.ImageUrl)) _ = LoadImageAsync(item, m.ImageUrl!);
        return item;
    }

    private async Task LoadImageAsync(SupportChatMessageItem item, string url)
    {
        try
        {
            var bytes = await _api.GetSupportImageAsync(url);
            item.Image = ToBitmap(bytes, 520);
        }
        catch { /* leave the bubble without its image */ }
    }

    private static BitmapImage ToBitmap(byte[] bytes, int decodeWidth)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        // OnLoad decodes during EndInit, so the stream can be disposed when the method returns.
        // Freeze lets the image be used from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Only the width is fixed, and the height scales to keep the aspect ratio. 520 is used for
        // thread bubbles and 160 for the attachment preview.
        image.DecodePixelWidth = decodeWidth;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private async Task SendAsync()
    {
        if (!CanSend) return;
        IsSending = true;
        SendError = "";
        try
        {
            // The draft is sent untrimmed. Trim is used only to decide whether it can be sent.
            var sent = await _api.SendSupportMessageAsync(Draft, _pendingBytes, _pendingName, _pendingType, ClientDetails());
            Draft = "";
            ClearPendingImage();
            // This is only a local change. The next refresh sets the status from the server again.
            IsClosedThread = false; // they can write again — the thread reopens
            // A poll that finishes during the send may already have appended this message by id.
            if (Messages.All(m => m.Id != sent.Id))
            {
                Messages.Add(CreateItem(sent));
                OnPropertyChanged(nameof(IsEmpty));
                MessagesAppended?.Invoke();
            }
        }
        catch (SeldarixApiException ex)
        {
            SendError = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            SendError = "Message not sent — check the connection and try again.";
        }
        finally
        {
            // Runs for every outcome, so the Send button re-enables even when an exception escapes
            // the two catches.
            IsSending = false;
        }
    }

    private Dictionary<string, string> ClientDetails()
    {
        var settings = _settings.Settings;
        return new Dictionary<string, string>
        {
            ["app_version"] = AppVersion.Current,
            ["device_name"] = string.IsNullOrEmpty(settings.EnrolledDeviceName) ? Environment.MachineName : settings.EnrolledDeviceName,
            ["terminal_name"] = settings.EnrolledTerminalName,
            ["os"] = Environment.OSVersion.VersionString,
        };
    }

    private void PickImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Attach an image",
            Filter = "Images (*.png;*.jpg;*.jpeg;*.webp;*.gif)|*.png;*.jpg;*.jpeg;*.webp;*.gif",
        };
        if (dialog.ShowDialog() == true) AttachFile(dialog.FileName);
    }

    /// <summary>
    /// Queue an image file as the next message's attachment: png/jpeg/webp/gif,
    /// 5 MB max. Returns false with <see cref="SendError"/> set when the file fails
    /// the checks.
    /// </summary>
    public bool AttachFile(string path)
    {
        if (!ImageTypes.TryGetValue(Path.GetExtension(path), out var type))
        {
            SendError = "Only PNG, JPG, WebP or GIF images can be sent.";
            return false;
        }
        try
        {
            var info = new FileInfo(path);
            // The size is checked before the whole file is read into memory.
            if (info.Length > MaxImageBytes)
            {
                SendError = "Image is too large (max 5 MB).";
                return false;
            }
            SetPendingImage(File.ReadAllBytes(path), Path.GetFileName(path), type);
            return true;
        }
        catch (Exception ex)
        {
            SendError = "Couldn't read the image: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Queue a pasted image (clipboard PrintScreen / copied screenshot) as the next
    /// message's attachment. Always PNG.
    /// </summary>
    public void PasteImage(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        // The limit applies to the encoded PNG, not to the raw pixel size of the screenshot.
        if (stream.Length > MaxImageBytes)
        {
            SendError = "Screenshot is too large (max 5 MB).";
            return;
        }
        SetPendingImage(stream.ToArray(), $"screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png", "image/png");
    }

    private void SetPendingImage(byte[] bytes, string name, string type)
    {
        SendError = "";
        _pendingBytes = bytes;
        _pendingName = name;
        _pendingType = type;
        // PendingName is computed from the field, so it has to be raised by hand.
        OnPropertyChanged(nameof(PendingName));
        try
        {
            // Bytes, name and type must be stored before this line. The PendingPreview setter is
            // what raises CanSend, and CanSend reads _pendingBytes.
            PendingPreview = ToBitmap(bytes, 160);
        }
        catch
        {
            // A file that passes the extension and size checks can still fail to decode. It is
            // dropped here so it is never sent without a preview.
            ClearPendingImage();
            SendError = "That file isn't a readable image.";
        }
    }

    private void ClearPendingImage()
    {
        _pendingBytes = null;
        _pendingName = null;
        _pendingType = null;
        OnPropertyChanged(nameof(PendingName));
        // Set last so the CanSend notification it raises already sees _pendingBytes as null.
        PendingPreview = null;
    }
}

/// <summary>One chat bubble — plain text or an image, either direction.</summary>
public class SupportChatMessageItem : ViewModelBase
{
    public SupportChatMessageItem(SupportChatMessage m)
    {
        Id = m.Id;
        IsStaff = m.IsStaff;
        // Messages from this side are always labelled "You". The name the server sent is used only
        // for staff.
        SenderName = !m.IsStaff ? "You" : (string.IsNullOrEmpty(m.SenderName) ? "Seldarix Support" : m.SenderName!);
        Body = m.Body ?? "";
        HasImageUrl = !string.IsNullOrEmpty(m.ImageUrl);
        TimeText = DateFmt.DateTime(m.CreatedAt);
    }

    public string Id { get; }

    public bool IsStaff { get; }

    public bool IsMine => !IsStaff;

    public string SenderName { get; }

    public string Body { get; }

    public bool HasBody => Body.Length > 0;

    public bool HasImageUrl { get; }

    public string TimeText { get; }

    public string MetaText => SenderName + " · " + TimeText;

    private BitmapImage? _image;
    public BitmapImage? Image
    {
        get => _image;
        set => SetProperty(ref _image, value);
    }
}
