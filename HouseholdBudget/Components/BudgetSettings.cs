/*
 * A settings page component that builds its markup by hand in BuildRenderTree, where the section
 * string picks which panel is drawn below a shared profile menu and section nav. It keeps one
 * BudgetState snapshot read from the store. Every edit made here goes through Update: Store.Update
 * is given the change and the snapshot's revision, then Reload re-reads the snapshot and raises
 * Changed. Child panels get Reload as their own Changed callback, so their edits refresh this
 * snapshot too. Failures and successes land in the error and notice strings, which are drawn above
 * the active panel.
 */
using System.Globalization;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace HouseholdBudget.Components;

/// <summary>
/// Render-tree sequence numbers are literal constants, one per source position. They repeat on each
/// pass through a loop, so when adding frames give them new fixed numbers instead of computing
/// them.
/// </summary>
public class BudgetSettings : ComponentBase
{
    [Inject] private ProfileSession Profile { get; set; } = null!;
    [Inject] private BudgetStore Store { get; set; } = null!;
    /// <summary>
    /// The last state read from the store; it is replaced wholesale by Reload and never edited in
    /// place.
    /// </summary>
    private BudgetState snapshot = new();
    /// <summary>
    /// Must match one of the nav labels exactly; any value not tested in the if-chain falls through
    /// to the backup panel.
    /// </summary>
    private string section = "Getting started";
    /// <summary>
    /// An empty string hides the alert or status line; Update sets one of the two and clears the
    /// other.
    /// </summary>
    private string error = "";
    private string notice = "";
    /// <summary>
    /// Raised by the "Start walkthrough" button; what it starts is up to the parent.
    /// </summary>
    [Parameter] public EventCallback Start { get; set; }
    [Parameter] public EventCallback Changed { get; set; }
    /// <summary>
    /// Filters for the deleted list. An empty source shows every row, "statement" shows statement
    /// rows, and any other non-empty value shows only non-statement rows.
    /// </summary>
    private string search = "", source = "";
    /// <summary>
    /// Id is what gets stored in ColorScheme, Name is used in the saved notice, and Hue only feeds
    /// the preview swatch's CSS variable.
    /// </summary>
    private readonly (string Id, string Name, int Hue)[] themes =
    {
        ("sage", "Sage", 150), ("ocean", "Ocean", 210), ("lavender", "Lavender", 265),
        ("rose", "Rose", 335), ("clay", "Clay", 22), ("slate", "Slate", 225)
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "profile-menu");
        builder.OpenElement(2, "strong");
        builder.AddContent(3, Profile.Profile.Name);
        builder.CloseElement();
        builder.AddMarkupContent(4, "<a href=\"/profiles/new\" data-enhance-nav=\"false\">Add profile</a>");
        builder.OpenElement(5, "form");
        builder.AddAttribute(6, "method", "post");
        builder.AddAttribute(7, "action", "/auth/logout");
        builder.AddAttribute(8, "data-enhance", "false");
        builder.OpenComponent<AntiforgeryToken>(9);
        builder.CloseComponent();
        builder.AddMarkupContent(10, "<button class=\"text-button\" type=\"submit\">Sign out / switch</button>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "settings-layout");
        builder.OpenElement(14, "nav");
        builder.AddAttribute(15, "class", "settings-nav");
        builder.AddAttribute(16, "aria-label", "Settings sections");
        var sections = new[]
        {
            "Getting started", "Appearance", "People & accounts", "Budget groups",
            "Budget templates", "Saved rules", "Deleted transactions", "Backup & restore"
        };
        foreach (var item in sections)
        {
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", section == item ? "selected" : "");
            // Each iteration captures its own item, so each button sets section to its own label.
            // An EventCallback created against this component re-renders it after the click.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => section = item));
            builder.AddContent(20, item);
            builder.CloseElement();
        }
        builder.AddMarkupContent(21, "<span class=\"fine\">LOCAL EDITION · b0.3</span>");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n    ");

        builder.OpenElement(23, "section");
        builder.AddAttribute(24, "class", "panel settings-content");
        builder.AddMarkupContent(25, "<p class=\"eyebrow\">YOUR HOUSEHOLD, YOUR PREFERENCES</p>");
        builder.OpenElement(26, "h2");
        builder.AddContent(27, section);
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n        ");
        builder.AddMarkupContent(29, "<p><a href=\"/profiles/security\" data-enhance-nav=\"false\">Password &amp; recovery →</a></p>");
        if (error.Length > 0)
        {
            builder.OpenElement(30, "p");
            builder.AddAttribute(31, "role", "alert");
            builder.AddAttribute(32, "class", "notice error");
            builder.AddContent(33, error);
            builder.CloseElement();
        }
        if (notice.Length > 0)
        {
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "role", "status");
            builder.AddAttribute(36, "class", "notice");
            builder.AddContent(37, notice);
            builder.CloseElement();
        }

        if (section == "People & accounts")
        {
            builder.OpenComponent<PeopleSettings>(38);
            // Passing Reload means an edit inside the child re-reads the snapshot here and then
            // raises this component's Changed as well.
            builder.AddComponentParameter(39, "Changed", EventCallback.Factory.Create(this, Reload));
            builder.CloseComponent();
        }
        else if (section == "Appearance")
        {
            builder.OpenElement(40, "label");
            builder.AddAttribute(41, "class", "check-label appearance-mode");
            builder.OpenElement(42, "input");
            builder.AddAttribute(43, "type", "checkbox");
            builder.AddAttribute(44, "role", "switch");
            builder.AddAttribute(45, "checked", snapshot.DarkMode);
            builder.AddAttribute(46, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => SetDarkMode(e.Value is bool on && on)));
            builder.CloseElement();
            builder.AddContent(47, " Dark mode");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n            ");
            builder.AddMarkupContent(49, "<p class=\"muted\">Choose a soft color scheme. Changes apply immediately and are saved for this profile. Budget colors and green deposit indicators stay as you set them.</p>\n            ");
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "theme-options");
            builder.AddAttribute(52, "role", "group");
            builder.AddAttribute(53, "aria-label", "Color scheme");
            foreach (var theme in themes)
            {
                // If the saved ColorScheme matches none of the ids, no button is marked as
                // selected.
                var selected = snapshot.ColorScheme == theme.Id;
                builder.OpenElement(54, "button");
                builder.AddAttribute(55, "class", "theme-choice");
                builder.AddAttribute(56, "style", "--preview-hue: " + theme.Hue);
                // aria-pressed needs "true" or "false" in lower case; bool.ToString gives "True"
                // and "False".
                builder.AddAttribute(57, "aria-pressed", selected.ToString().ToLowerInvariant());
                builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => SetTheme(theme.Id, theme.Name)));
                builder.AddMarkupContent(59, "<span class=\"theme-swatches\" aria-hidden=\"true\"><i></i><i></i><i></i></span>");
                builder.OpenElement(60, "strong");
                builder.AddContent(61, theme.Name);
                builder.CloseElement();
                builder.OpenElement(62, "span");
                builder.AddContent(63, selected ? "Selected ✓" : "Use this scheme");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (section == "Budget groups")
        {
            builder.OpenComponent<GroupSettings>(64);
            builder.AddComponentParameter(65, "Changed", EventCallback.Factory.Create(this, Reload));
            builder.CloseComponent();
        }
        else if (section == "Budget templates")
        {
            builder.OpenComponent<TemplateSettings>(66);
            builder.AddComponentParameter(67, "Changed", EventCallback.Factory.Create(this, Reload));
            builder.CloseComponent();
        }
        else if (section == "Getting started")
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "welcome-tutorial");
            builder.AddMarkupContent(70, "<span class=\"tutorial-mark\">?</span>");
            builder.AddMarkupContent(71, "<h3>A little guidance, whenever you need it.</h3>\n                ");
            builder.AddMarkupContent(72, "<p>Explore statements, shared budgets, special events, and the details that keep your household in sync.</p>");
            // The reminder is only seen on a first render. OnAfterRenderAsync marks the tutorial
            // acknowledged straight afterwards and reloads, so the label and the dismiss button
            // vanish.
            if (!snapshot.TutorialAcknowledged)
            {
                builder.AddMarkupContent(73, "<p class=\"new-label\">New here? Your walkthrough is ready.</p>");
            }
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "action-row");
            builder.OpenElement(76, "button");
            builder.AddAttribute(77, "class", "primary");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Start.InvokeAsync()));
            builder.AddMarkupContent(79, "Start walkthrough →");
            builder.CloseElement();
            if (!snapshot.TutorialAcknowledged)
            {
                builder.OpenElement(80, "button");
                builder.AddAttribute(81, "class", "text-button");
                builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
                builder.AddContent(83, "Dismiss reminder");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n            ");
            builder.AddMarkupContent(85, "<p class=\"fine\">Seven steps. Move backward or forward, or end the tutorial at any point.</p>");
        }
        else if (section == "Saved rules")
        {
            builder.OpenComponent<RuleManager>(86);
            builder.AddComponentParameter(87, "Changed", EventCallback.Factory.Create(this, Reload));
            builder.CloseComponent();
        }
        else if (section == "Deleted transactions")
        {
            builder.AddMarkupContent(88, "<p class=\"muted\">Statement entries stay here until restored. Custom entries expire after your chosen retention period.</p>\n            ");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "retention-form");
            builder.OpenElement(91, "label");
            builder.AddContent(92, "Keep deleted custom transactions for");
            builder.OpenElement(93, "input");
            builder.AddAttribute(94, "type", "number");
            builder.AddAttribute(95, "min", "1");
            builder.AddAttribute(96, "max", "3650");
            // The number is formatted and parsed with the invariant culture, so the binder reads
            // digits the same way under every UI culture. min and max are only browser hints and
            // are not checked here.
            builder.AddAttribute(97, "value", BindConverter.FormatValue(retention, CultureInfo.InvariantCulture));
            builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder(this,
                (int value) => retention = value, retention, CultureInfo.InvariantCulture));
            // Tells the renderer the browser updates the value attribute itself, so the two-way
            // binding does not fight the user's typing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(99, "<span>days</span>");
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "class", "secondary");
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRetention));
            builder.AddContent(103, "Save");
            builder.CloseElement();
            builder.CloseElement();
            // This compares the unsaved field with the saved setting. For example, saved 30 with 7
            // typed shows the warning about entries older than 7 days before anything is purged.
            if (retention < snapshot.CustomRetentionDays)
            {
                builder.OpenElement(104, "p");
                builder.AddAttribute(105, "class", "fine");
                builder.AddContent(106, "Saving a shorter period will remove custom entries older than ");
                builder.AddContent(107, retention);
                builder.AddContent(108, " days. Existing backup files are unchanged.");
                builder.CloseElement();
            }

            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "toolbar");
            builder.OpenElement(111, "input");
            builder.AddAttribute(112, "placeholder", "Search deleted transactions…");
            builder.AddAttribute(113, "aria-label", "Search deleted transactions");
            builder.AddAttribute(114, "value", BindConverter.FormatValue(search));
            // Bound on input rather than change, so the list refilters on every keystroke.
            builder.AddAttribute(115, "oninput", EventCallback.Factory.CreateBinder(this,
                (string value) => search = value, search));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(116, "select");
            builder.AddAttribute(117, "aria-label", "Deleted source");
            builder.AddAttribute(118, "value", BindConverter.FormatValue(source));
            builder.AddAttribute(119, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => source = value, source));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(120, "option");
            // A bare value attribute gives the option an empty value, which binds source to "" and
            // turns the source filter off.
            builder.AddAttribute(121, "value");
            builder.AddContent(122, "All sources");
            builder.CloseElement();
            builder.OpenElement(123, "option");
            builder.AddAttribute(124, "value", "statement");
            builder.AddContent(125, "Statements");
            builder.CloseElement();
            builder.OpenElement(126, "option");
            builder.AddAttribute(127, "value", "custom");
            builder.AddContent(128, "Custom");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(129, "\n            ");

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "deleted-list");
            // Deleted is a lazy query that runs its filters and sort each time it is enumerated.
            // Here it runs once for the rows and again for the Any check below.
            foreach (var d in Deleted)
            {
                builder.OpenElement(132, "article");
                builder.AddAttribute(133, "class", "deleted-row");
                builder.OpenElement(134, "div");
                builder.OpenElement(135, "strong");
                builder.AddContent(136, d.Row.Merchant);
                builder.CloseElement();
                builder.OpenElement(137, "small");
                builder.AddContent(138, d.Row.Date.ToString("MMM d, yyyy"));
                builder.AddMarkupContent(139, " · ");
                builder.AddContent(140, d.Row.Buyer);
                builder.AddMarkupContent(141, " · ");
                builder.AddContent(142, d.Row.Category);
                builder.CloseElement();
                builder.AddMarkupContent(143, "\n                ");
                builder.OpenElement(144, "small");
                // Statement rows carry no expiry. A custom row shows DeletedAt plus the saved
                // retention in local time: deleted 1 March 10:00 UTC with 30 days gives 31 March
                // 10:00 UTC, shown in the viewer's zone. The unsaved retention field is not used
                // here.
                builder.AddContent(145, d.FromStatement
                    ? "Statement · " + d.Row.Account + " · kept indefinitely"
                    : $"Custom · removes {d.DeletedAt.AddDays(snapshot.CustomRetentionDays).ToLocalTime():MMM d, yyyy h:mm tt}");
                builder.CloseElement();
                if (d.FromStatement)
                {
                    builder.OpenElement(146, "a");
                    builder.AddAttribute(147, "class", "text-button");
                    // Points at the source statement with a page fragment and opens it in a new
                    // tab.
                    builder.AddAttribute(148, "href", "/statements/" + d.Row.StatementId + "#page=" + d.Row.Page);
                    builder.AddAttribute(149, "target", "_blank");
                    builder.AddMarkupContent(150, "Original PDF ↗");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenElement(151, "strong");
                // "C2" formats with the current culture's currency symbol and two decimals.
                builder.AddContent(152, d.Row.Amount.ToString("C2"));
                builder.CloseElement();
                builder.OpenElement(153, "button");
                builder.AddAttribute(154, "class", "secondary small");
                // Restores by row id through Update, so the list refreshes from the re-read
                // snapshot.
                builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreRow(d.Row.Id)));
                builder.AddContent(156, "Restore");
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!Deleted.Any())
            {
                builder.AddMarkupContent(157, "<p class=\"empty-row\">No deleted transactions match.</p>");
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(158, "<p class=\"muted\">Keep a portable copy of your budgets, transactions, saved rules, deleted records, and original PDFs.</p>\n            ");
            builder.AddMarkupContent(159, "<div class=\"backup-action\"><span class=\"tutorial-mark\">↓</span><div><h3>Complete household backup</h3><p class=\"fine\">One ZIP file. Store it somewhere you trust.</p></div><a class=\"primary button-link\" href=\"/backup\" download>Download backup</a></div>\n            ");
            builder.OpenElement(160, "details");
            builder.AddAttribute(161, "class", "restore");
            builder.AddMarkupContent(162, "<summary>Restore a backup</summary>");
            builder.AddMarkupContent(163, "<p>This replaces current household data. A recovery copy is saved automatically first.</p>");
            builder.OpenElement(164, "label");
            builder.AddAttribute(165, "class", "check-label");
            builder.OpenElement(166, "input");
            builder.AddAttribute(167, "type", "checkbox");
            // The checkbox arms the file picker. While it is unchecked the InputFile is disabled,
            // and RestoreBackup also returns early.
            builder.AddAttribute(168, "checked", BindConverter.FormatValue(replace));
            builder.AddAttribute(169, "onchange", EventCallback.Factory.CreateBinder(this,
                (bool value) => replace = value, replace));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(170, " Replace current data with the selected backup");
            builder.CloseElement();
            builder.OpenComponent<InputFile>(171);
            builder.AddComponentParameter(172, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, RestoreBackup));
            builder.AddComponentParameter(173, "accept", ".zip");
            builder.AddComponentParameter(174, "disabled", !replace);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private Task SetTheme(string id, string name) =>
        Update(s => s.ColorScheme = id, name + " color scheme saved.");

    private Task SetDarkMode(bool enabled) =>
        Update(s => s.DarkMode = enabled, enabled ? "Dark mode saved." : "Light mode saved.");
    /// <summary>
    /// Search matches case-insensitively against merchant, original text and account joined with
    /// spaces. "coffee" matches the merchant "Blue Coffee", and a term that spans the joining space
    /// can match across two fields. Results are newest deletion first.
    /// </summary>
    private IEnumerable<DeletedTransaction> Deleted => snapshot.Deleted
        .Where(d => (search.Length == 0 || $"{d.Row.Merchant} {d.Row.Original} {d.Row.Account}".Contains(search, StringComparison.OrdinalIgnoreCase)) &&
            (source == "" || d.FromStatement == (source == "statement")))
        .OrderByDescending(d => d.DeletedAt);
    /// <summary>
    /// Reads once. retention starts at the saved value so the form shows the current setting.
    /// </summary>
    protected override void OnInitialized()
    {
        snapshot = Store.Read();
        retention = snapshot.CustomRetentionDays;
    }

    /// <summary>
    /// Only on the first render of a visit that lands on Getting started with the tutorial
    /// unacknowledged. It saves the acknowledgement without passing a revision, then reloads.
    /// StateHasChanged is needed because state changed after rendering does not re-render by
    /// itself.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && section == "Getting started" && !snapshot.TutorialAcknowledged)
        {
            try
            {
                Store.Update(state => state.TutorialAcknowledged = true);
                await Reload();
            }
            catch (Exception exception)
            {
                error = exception.Message;
            }

            StateHasChanged();
        }
    }

    /// <summary>
    /// The snapshot is replaced before Changed is raised, so this component already holds the new
    /// state by the time the parent reacts.
    /// </summary>
    private async Task Reload()
    {
        snapshot = Store.Read();
        await Changed.InvokeAsync();
    }

    private Task Dismiss() => Update(s => s.TutorialAcknowledged = true,
        "Reminder dismissed. The walkthrough stays available here.");

    /// <summary>
    /// Unsaved form value kept apart from snapshot.CustomRetentionDays. Reload does not touch it,
    /// so code that replaces the whole state must copy it back, as RestoreBackup does.
    /// </summary>
    private int retention;

    /// <summary>
    /// Setting the period, validating and purging all run inside one Store.Update action, so they
    /// are saved together. A failure in any step surfaces as the error text through Update.
    /// </summary>
    private async Task SaveRetention() => await Update(s =>
    {
        s.CustomRetentionDays = retention;
        // Apply the shorter period immediately.
        DeletionOperations.Validate(s);
        // Expiry is judged against the current UTC time, which matches DeletedAt being a
        // DateTimeOffset.
        DeletionOperations.PurgeExpired(s, DateTimeOffset.UtcNow);
    }, "Retention saved.");
    private async Task RestoreRow(string id) => await Update(s => DeletionOperations.Restore(s, id), "Transaction restored. Any missing refund link needs review.");

    /// <summary>
    /// Order matters. If Store.Update throws, the snapshot stays as it was and only the error is
    /// shown. The success notice is set only after Reload has finished. If Changed throws after a
    /// successful save, the error is shown even though the change was stored.
    /// </summary>
    private async Task Update(Action<BudgetState> action, string success)
    {
        try
        {
            // The store receives the revision of the snapshot this page last read along with the
            // change.
            Store.Update(action, snapshot.Revision);
            await Reload();
            error = "";
            notice = success;
        }
        catch (Exception exception) { error = exception.Message; notice = ""; }
    }

    /// <summary>
    /// Reset to false after a successful restore, which disables the file picker again.
    /// </summary>
    private bool replace;

    /// <summary>
    /// The whole upload is buffered in memory and the store receives the bytes in one call.
    /// </summary>
    private async Task RestoreBackup(InputFileChangeEventArgs e)
    {
        if (!replace)
        {
            return;
        }

        try
        {
            using var stream = new MemoryStream();
            // The first argument is the maximum allowed size in bytes. A larger file makes the
            // read throw, and that exception is reported through the catch below.
            await using var upload = e.File.OpenReadStream(314_572_800, CancellationToken.None);
            await upload.CopyToAsync(stream);
            Store.Restore(stream.ToArray());
            await Reload();
            // Reload leaves the unsaved retention field alone, so it is resynced from the restored
            // state here.
            retention = snapshot.CustomRetentionDays;
            replace = false;
            notice = "Backup restored. A recovery copy was saved first.";
            error = "";
        }
        catch (Exception exception) { error = exception.Message; }
    }
}
