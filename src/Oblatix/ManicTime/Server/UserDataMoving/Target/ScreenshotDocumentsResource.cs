/*
 * Data holder identifying screenshot documents by user, environment, screenshot time and sequence.
 * Create sets all four properties in one call.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
	public static ScreenshotDocumentsResource Create(string? openIdConnectUserId, string? environmentId, DateTimeOffset screenshotTime, long sequence) =>
		new()
		{
			OpenIdConnectUserId = openIdConnectUserId,
			EnvironmentId = environmentId,
			ScreenshotTime = screenshotTime,
			Sequence = sequence
		};

    public string? OpenIdConnectUserId { get; set; }

    public string? EnvironmentId { get; set; }

    public DateTimeOffset ScreenshotTime { get; set; }

	public long Sequence { get; set; }
}
