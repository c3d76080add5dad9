using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
  public class ErrorHelper
  {
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;

    public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
    {
      this._timelineService = timelineService;
      this._userDatabase = userDatabase;
    }

    public async Task<string> CreateTimelineErrorMessageAsync(
      Exception ex,
      string timelineKey,
      CancellationToken cancellationToken)
    {
      // A null result means the timeline could not be resolved, so the message falls back to the
      // raw key.
      Tuple<string, string, string, string> timelineParams = await this.GetTimelineParamsAsync(timelineKey, cancellationToken).ConfigureAwait(false);
      return timelineParams == null ? $"Error on timeline {timelineKey}. {ex}" : $"Error on timeline {timelineParams.Item1}, {timelineParams.Item2}, {timelineParams.Item3}, {timelineParams.Item4}. {ex}";
    }

    private async Task<Tuple<string, string, string, string>> GetTimelineParamsAsync(
      string timelineKey,
      CancellationToken cancellationToken)
    {
      try
      {
        Timeline timeline = await this._timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        if (timeline == null)
          return null;
        // SingleOrDefault throws if more than one user comes back for the owner id; the catch
        // below turns that into a null result.
        ServerUser user = (await this._userDatabase.GetUsersAsync(cancellationToken, new int[1]
        {
          timeline.OwnerId
        }).ConfigureAwait(false)).SingleOrDefault();
        // Fields are key, owner display name, device display name and schema type name; a missing
        // owner gives an empty name rather than a null result.
        return Tuple.Create<string, string, string, string>(timelineKey, user == null ? "" : user.DisplayName, timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
      }
      catch (Exception ex)
      {
        ApplicationLog.WriteError(ex);
        return null;
      }
    }
  }
}
