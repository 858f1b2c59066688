using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Comms;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>A preset audience: its key (Comms.aud.*), name, what it is for and its size.</summary>
public sealed record AudienceCardViewModel(string Key, string Title, string Sub, string SizeDisplay);

/// <summary>One line of the campaign history.</summary>
public sealed record CampaignRowViewModel(string Audience, string Channel, string Recipients, string Status, string Date);

/// <summary>One message template of the list.</summary>
public sealed record MessageTemplateRowViewModel(MessageTemplateRow Template, string ChannelDisplay)
{
    public string Key => Template.Key;
    public string Body => Template.Body;
}

/// <summary>A channel the template form offers (the Comms.channel.N texts).</summary>
public sealed record MessageChannelOption(MessageChannel Value, string Label);

/// <summary>
/// The Comms screen (CommsView): the Campaigns tab (audiences with their sizes, recent campaigns,
/// message templates) and the Recalls tab (<see cref="RecallsViewModel"/>).
/// </summary>
public partial class CommsViewModel : ViewModelBase
{
    /// <summary>
    /// The only audience that sends anything; also the key of its Comms.aud.* texts.
    /// </summary>
    private const string RecallAudience = "recalls";

    private readonly ICommsQueries _queries;
    private readonly IMessageTemplateService _templates;
    private readonly IRecallService _recallService;
    private readonly ILocalizationService _loc;
    private readonly TimeProvider _clock;
    private readonly bool _readOnly;
    private int _recallsDue;
    /// <summary>
    /// Zero counts until the first load.
    /// </summary>
    private AudienceCounts _counts = new(0, 0, 0);
    private IReadOnlyList<CampaignHistoryItem> _campaigns = [];
    private IReadOnlyList<MessageTemplateRow> _templateRows = [];
    private Guid? _editingTemplateId;

    public CommsViewModel(ICommsQueries queries, IMessageTemplateService templates, IRecallService recallService,
        RecallsViewModel recalls, ILocalizationService loc, TimeProvider clock, bool readOnly = false)
    {
        _queries = queries;
        _templates = templates;
        _recallService = recallService;
        Recalls = recalls;
        // The Recalls tab reloads this whole screen, so a change there also refreshes the audience
        // sizes and the history.
        Recalls.Reload = LoadAsync;
        _loc = loc;
        _clock = clock;
        _readOnly = readOnly;
        // One option per enum value, in enum order, labelled by the value's number.
        ChannelOptions = Enum.GetValues<MessageChannel>().Select(c => new MessageChannelOption(c, ChannelLabel((int)c))).ToList();
        // Set through the field so no change handling runs from the constructor.
        _templateChannel = ChannelOptions[0];
        _loc.CultureChanged += (_, _) =>
        {
            // Rebuilds the lists from the cached data in the new language without querying again.
            Show();
            OnPropertyChanged(nameof(TemplateFormTitle));
        };
    }

    /// <summary>The Recalls tab.</summary>
    public RecallsViewModel Recalls { get; }

    public ObservableCollection<AudienceCardViewModel> Audiences { get; } = new();
    public ObservableCollection<CampaignRowViewModel> Campaigns { get; } = new();
    public ObservableCollection<MessageTemplateRowViewModel> Templates { get; } = new();
    public IReadOnlyList<MessageChannelOption> ChannelOptions { get; }

    [ObservableProperty] private bool _hasNoCampaigns;

    /// <summary>The last campaign's outcome; hidden while null.</summary>
    [ObservableProperty] private string? _message;

    /// <summary>Why the last campaign failed; hidden while null.</summary>
    [ObservableProperty] private string? _error;

    [ObservableProperty] private bool _isTemplateFormOpen;
    [ObservableProperty] private string _templateKey = string.Empty;
    [ObservableProperty] private MessageChannelOption _templateChannel;
    [ObservableProperty] private string _templateBody = string.Empty;

    /// <summary>Why the template form was refused; hidden while null.</summary>
    [ObservableProperty] private string? _templateError;

    /// <summary>False under an expired licence: Create campaign and the templates' save and delete are not offered.</summary>
    public bool CanWrite => !_readOnly;

    public string TemplateFormTitle => _loc[_editingTemplateId is null ? "Comms.tpl.new" : "Comms.tpl.editTitle"];

    private DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    /// <summary>Reads the Recalls tab, then the audiences' sizes, the recent campaigns and the templates.</summary>
    public async Task LoadAsync()
    {
        // The Recalls tab is read first, then the due count for the recalls card, counted for
        // today.
        await Recalls.LoadAsync();
        _recallsDue = (await _recallService.DueAsync(Today)).Count;
        _counts = await _queries.AudienceCountsAsync(Today);
        _campaigns = await _queries.RecentCampaignsAsync();
        _templateRows = await _templates.ListAsync();
        Show();
    }

    private void Show()
    {
        Audiences.Clear();
        // Cards in a fixed order with the recalls one first. A card's size reads as the number
        // followed by the Comms.patients text.
        foreach (var (key, size) in new[] { (RecallAudience, _recallsDue), ("birthday", _counts.BirthdayThisMonth),
                     ("nofuture", _counts.NoUpcoming), ("inactive", _counts.Inactive12m) })
            Audiences.Add(new AudienceCardViewModel(key, _loc[$"Comms.aud.{key}"], _loc[$"Comms.aud.{key}.sub"], $"{size} {_loc["Comms.patients"]}"));
        Campaigns.Clear();
        foreach (var c in _campaigns)
            Campaigns.Add(new CampaignRowViewModel(_loc[$"Comms.aud.{c.AudienceKey}"], ChannelLabel(c.Channel),
                c.Recipients.ToString(CultureInfo.InvariantCulture), _loc[$"Comms.status.{c.Status}"],
                c.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)));
        HasNoCampaigns = Campaigns.Count == 0;
        Templates.Clear();
        foreach (var t in _templateRows) Templates.Add(new MessageTemplateRowViewModel(t, ChannelLabel(t.Channel)));
    }

    private string ChannelLabel(int channel) => _loc[$"Comms.channel.{channel}"];

    /// <summary>The recalls audience sends the due recalls' reminders; the other audiences have no recipient list.</summary>
    [RelayCommand(CanExecute = nameof(CanWrite))]
    private async Task CreateCampaignAsync(string key)
    {
        Error = null;
        // Other audiences send nothing and show the segmentSoon text as an error.
        if (key != RecallAudience)
        {
            (Message, Error) = (null, _loc["Comms.segmentSoon"]);
            return;
        }
        try
        {
            // The number that SendRemindersAsync returns goes into the queued text. The reload
            // refreshes the counts and the history.
            Message = string.Format(_loc["Comms.queued"], await _recallService.SendRemindersAsync(Today));
            await LoadAsync();
        }
        catch (Exception ex)
        {
            (Message, Error) = (null, $"{_loc["Comms.actionFailed"]}: {ex.GetBaseException().Message}");
        }
    }

    [RelayCommand]
    private void NewTemplate() => OpenTemplateForm(null);

    [RelayCommand]
    private void EditTemplate(MessageTemplateRowViewModel row) => OpenTemplateForm(row.Template);

    private void OpenTemplateForm(MessageTemplateRow? template)
    {
        // A null template opens an empty form. The id kept here decides create versus update and
        // the form's title.
        _editingTemplateId = template?.Id;
        TemplateKey = template?.Key ?? string.Empty;
        // Indexes the options by the channel's number, so the enum values must run 0, 1, 2 and so
        // on in declaration order. A new template gets the first channel.
        TemplateChannel = ChannelOptions[template?.Channel ?? 0];
        TemplateBody = template?.Body ?? string.Empty;
        TemplateError = null;
        // The title depends on a plain field, so its change is raised by hand.
        OnPropertyChanged(nameof(TemplateFormTitle));
        IsTemplateFormOpen = true;
    }

    [RelayCommand]
    private void CancelTemplate() => IsTemplateFormOpen = false;

    /// <summary>Creates or updates the form's template; a key already in use is refused.</summary>
    [RelayCommand(CanExecute = nameof(CanWrite))]
    private async Task SaveTemplateAsync()
    {
        // A blank key or body is refused before the service is called. The values are passed
        // untrimmed.
        if (string.IsNullOrWhiteSpace(TemplateKey)) { TemplateError = _loc["Comms.tpl.errKey"]; return; }
        if (string.IsNullOrWhiteSpace(TemplateBody)) { TemplateError = _loc["Comms.tpl.errBody"]; return; }
        try
        {
            if (_editingTemplateId is { } id) await _templates.UpdateAsync(id, TemplateKey, TemplateChannel.Value, TemplateBody);
            else await _templates.CreateAsync(TemplateKey, TemplateChannel.Value, TemplateBody);
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException is taken to mean the key is already in use. The form stays
            // open, and any other exception propagates.
            TemplateError = _loc["Comms.tpl.errDup"];
            return;
        }
        IsTemplateFormOpen = false;
        await ReloadTemplatesAsync();
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private async Task DeleteTemplateAsync(MessageTemplateRowViewModel row)
    {
        // Deleted without asking. A failure propagates, and the list is not reloaded.
        await _templates.DeleteAsync(row.Template.Id);
        await ReloadTemplatesAsync();
    }

    private async Task ReloadTemplatesAsync()
    {
        // Reloads only the templates; the audience sizes and the history stay as they were.
        _templateRows = await _templates.ListAsync();
        Show();
    }
}
