/*
 * Mirrors the single-tag recolor request but targets a tag combination by its group list id. The
 * same helper resolves the editing user from the optional UserId before the service's combination
 * method is called, and Unit.Default is returned as the empty result.
 */
using System.Reactive;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.Authenticated)]
public record ChangeTagCombinationColorRequest(
    int GroupListId,
    string NewColor,
    int? UserId
) : IRequest<Unit>;

public class ChangeTagCombinationColorRequestHandler(
    TagEditorService tagEditorService,
    TagEditingUserHelper tagEditingUserHelper
) : IRequestHandler<ChangeTagCombinationColorRequest, Unit>
{
    private readonly TagEditorService _tagEditorService = tagEditorService;
    private readonly TagEditingUserHelper _tagEditingUserHelper = tagEditingUserHelper;

    public async Task<Unit> Handle(ChangeTagCombinationColorRequest request, CancellationToken cancellationToken)
    {
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        // The user id passed here comes from the helper, so a null request.UserId is left to the
        // helper to settle.
        await _tagEditorService.ChangeTagCombinationColorAsync(request.GroupListId, request.NewColor, user.UserId, cancellationToken).ConfigureAwait(false);
        return Unit.Default;
    }
}
