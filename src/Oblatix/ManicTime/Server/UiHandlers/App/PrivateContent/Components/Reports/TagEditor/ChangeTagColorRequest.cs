/*
 * Handles an authenticated UI request to recolor one tag group. The handler first resolves whose
 * tags are being edited from the optional user id. It then passes the group id, the new color and
 * that resolved user's id to the tag editor service, and returns no value.
 */
using System.Reactive;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.Authenticated)]
public record ChangeTagColorRequest(
    int GroupId,
    string NewColor,
    int? UserId
) : IRequest<Unit>;

public class ChangeTagColorRequestHandler(
    TagEditorService tagEditorService,
    TagEditingUserHelper tagEditingUserHelper
) : IRequestHandler<ChangeTagColorRequest, Unit>
{
    private readonly TagEditorService _tagEditorService = tagEditorService;
    private readonly TagEditingUserHelper _tagEditingUserHelper = tagEditingUserHelper;

    public async Task<Unit> Handle(ChangeTagColorRequest request, CancellationToken cancellationToken)
    {
        // This runs first so that the service gets the helper's user id rather than request.UserId
        // as sent. If the helper throws, no color change is made.
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        await _tagEditorService.ChangeTagColorAsync(request.GroupId, request.NewColor, user.UserId, cancellationToken).ConfigureAwait(false);
        return Unit.Default;
    }
}
