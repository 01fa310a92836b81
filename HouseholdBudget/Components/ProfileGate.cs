/*
 * Shows its child content only to a user that LocalProfiles.Valid accepts, binding that user to
 * ProfileSession; otherwise it forces a full page load of /login. After the first render it polls
 * the authentication state every two seconds, and once the user stops being valid it hides the
 * content and redirects the same way. DisposeAsync cancels the polling and waits for it to end
 * before releasing the token source.
 */
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace HouseholdBudget.Components;

public class ProfileGate : ComponentBase, IAsyncDisposable
{
    [Parameter] public RenderFragment ChildContent { get; set; } = default!;
    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] LocalProfiles Profiles { get; set; } = default!;
    [Inject] ProfileSession Session { get; set; } = default!;
    [Inject] AuthenticationStateProvider Authentication { get; set; } = default!;
    bool ready;
    CancellationTokenSource stop = new();
    Task? monitor;

    protected override async Task OnInitializedAsync()
    {
        var state = await Authentication.GetAuthenticationStateAsync();
        if (!Profiles.Valid(state.User))
        {
            Navigation.NavigateTo("/login", forceLoad: true);
            return;
        }
        Session.Bind(state.User);
        ready = true;
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // firstRender is true only once, so at most one monitor starts, and none starts when the
        // initial check already redirected.
        if (firstRender && ready) monitor = Monitor();
        return Task.CompletedTask;
    }

    async Task Monitor()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            while (await timer.WaitForNextTickAsync(stop.Token))
            {
                var state = await Authentication.GetAuthenticationStateAsync();
                if (!Profiles.Valid(state.User))
                {
                    // Clearing ready and re-rendering removes the child content before navigation,
                    // and InvokeAsync runs both on the component's dispatcher.
                    await InvokeAsync(() =>
                    {
                        ready = false;
                        StateHasChanged();
                        Navigation.NavigateTo("/login", forceLoad: true);
                    });
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ready) builder.AddContent(0, ChildContent);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes WaitForNextTickAsync throw OperationCanceledException, which is
        // swallowed; the source is disposed only after the loop has stopped using its token.
        stop.Cancel();
        if (monitor is not null) try { await monitor; } catch (OperationCanceledException) { }
        stop.Dispose();
    }
}
