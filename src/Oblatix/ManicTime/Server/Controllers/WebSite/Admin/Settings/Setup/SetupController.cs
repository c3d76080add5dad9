using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Serialization;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly ILogger<SetupController> _logger;

        public SetupController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase,
            ILogger<SetupController> logger)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _logger = logger;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public DeploymentFileDto Get()
        {
            // The authorization assertion runs before any settings are read, here and in every
            // other endpoint.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var settingsFileContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
            // The content is validated before it is returned; the flag is true here, unlike the
            // false passed where only the old password is read.
            LicenseHelper.Validate(settingsFileContent, true);

            return settingsFileContent;
        }

        [Authorize]
        [HttpGet]
        [Route("checkUser")]
        public async Task<object> CheckUser(
            string clientUsername,
            string clientPassword,
            bool updateClientPassword,
            CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            try
            {
                // A null or empty username is rejected at once, without any lookup.
                if (string.IsNullOrEmpty(clientUsername))
                    return ClientValidStatus.Invalid;

                var settings = _globalAppSettings.GetSnapshot();

                if (settings.AuthenticationType() == "ManicTime")
                {
                    // The key is lowercased, so "Alice" and "alice" find the same record.
                    var response = await _userDatabase.GetAsync(
                        UserDatabaseQuery.All.WithUserTypeAndKey(
                            "ManicTime",
                            clientUsername.ToLower()),
                        cancellationToken);

                    // A username with no records is Invalid. A username whose records all have a
                    // LockSecret is reported as Locked. If two unlocked records match,
                    // SingleOrDefault throws, and the catch below reports Invalid.
                    if (response.Length == 0)
                        return ClientValidStatus.Invalid;

                    var actualUser = response.SingleOrDefault(a => a.LockSecret == null);
                    return actualUser == null ? ClientValidStatus.Locked : ClientValidStatus.Valid;
                }
                else
                {
                    var parts = clientUsername.Split('\\');
                    if (parts.Length != 2)
                        return ClientValidStatus.Invalid;

                    // When the password is not being changed, the submitted one is ignored and the
                    // password from the stored deployment file is tested instead. That password is
                    // null if none was saved.
                    if (!updateClientPassword)
                    {
                        var oldSettings = settings.GetDeploymentContent();
                        LicenseHelper.Validate(oldSettings, false);
                        clientPassword = oldSettings?.Server?.Password;
                    }

                    return CheckWindowsUser(parts[0], parts[1], clientPassword)
                        ? ClientValidStatus.Valid
                        : ClientValidStatus.Invalid;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a throw from the lookups, is logged with the username and
                // reported as Invalid instead of being propagated.
                _logger.LogError(ex, "Error checking user {user}", clientUsername);
                return ClientValidStatus.Invalid;
            }
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        public async Task<object> Post(
            [FromBody] SetupPostViewModel model,
            CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            // The file is built from scratch, so earlier values the form does not send again are
            // lost, apart from the password reused below.
            var settingsFileContent = new DeploymentFileDto();

            // Paths is set only when the option is "custom" and a folder is given; otherwise the
            // section stays unset.
            if (model.DataFolderOption == "custom")
            {
                if (!string.IsNullOrEmpty(model.DataFolder))
                {
                    settingsFileContent.Paths = new ClientSettingsPathsDto
                    {
                        DataDir = model.DataFolder
                    };
                }
            }

            // The server section is written only for a non-blank URL. Credentials are added only
            // when SendAsFollowingUser is set.
            if (!string.IsNullOrWhiteSpace(model.ServerUrl))
            {
                var serverDeploymentValues = new ClientSettingsServerDto();

                serverDeploymentValues.Url = model.ServerUrl.Trim();
                if (model.SendAsFollowingUser)
                {
                    if (_globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime")
                    {
                        if (!string.IsNullOrWhiteSpace(model.ClientUsername))
                        {
                            serverDeploymentValues.Username = model.ClientUsername.Trim();
                            // The file gets the token of the matching unlocked user. If none
                            // matches, AccessToken stays null and no error is raised. Unlike in
                            // CheckUser, a throw from SingleOrDefault is not caught here.
                            var response = await _userDatabase.GetAsync(
                                UserDatabaseQuery.All.WithUserTypeAndKey(
                                    "ManicTime",
                                    model.ClientUsername.ToLower()),
                                CancellationToken.None);

                            var actualUser = response.SingleOrDefault(a => a.LockSecret == null);
                            serverDeploymentValues.AccessToken = actualUser?.Token;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(model.ClientUsername))
                    {
                        serverDeploymentValues.Username = model.ClientUsername.Trim();
                        if (!string.IsNullOrWhiteSpace(serverDeploymentValues.Username))
                        {
                            // With UpdateClientPassword the submitted password is written as-is.
                            // Otherwise the stored file's password is carried over, as in
                            // CheckUser.
                            if (model.UpdateClientPassword)
                                serverDeploymentValues.Password = model.ClientPassword;
                            else
                            {
                                var oldSettings = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                                LicenseHelper.Validate(oldSettings, false);
                                serverDeploymentValues.Password = oldSettings?.Server?.Password;
                            }
                        }
                        else
                            serverDeploymentValues.Password = null;
                    }
                }
                settingsFileContent.Server = serverDeploymentValues;
            }

            // Prepare runs on the fully assembled content, before it is stored and returned.
            LicenseHelper.Prepare(settingsFileContent);

            settingsFileContent._override = "forbid";

            // The content is committed before the response is written, so a later GET returns this
            // same file. The updater is disposed after the commit.
            using (var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
            {
                updater.SetDeploymentContent(settingsFileContent);
                await updater.CommitAsync(CancellationToken.None);
            }

            // The attachment header makes the browser download the JSON as
            // ManicTimeTrackerSettings.json.
            Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");
            Response.ContentType = MediaTypes.ApplicationJson;
            // The JSON is indented, uses camelCase names and omits null properties, so unset
            // sections such as Paths or Password do not appear in the file.
            return Json(
                settingsFileContent,
                new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                });
        }

        [SupportedOSPlatform("windows")]
        private bool CheckWindowsUser(string domain, string user, string password)
        {
            var userContext = domain.EqualsIgnoringCase(Environment.MachineName)
                ? ContextType.Machine
                : ContextType.Domain;

            try
            {
                using (var principalContext = new PrincipalContext(userContext, domain))
                    return principalContext.ValidateCredentials(user, password);
            }
            catch (Exception ex)
            {
                // Errors such as an unreachable domain are logged and yield false, which CheckUser
                // reports as Invalid.
                _logger.LogError(ex, "Error checking Windows user {user}", user);
                return false;
            }
        }
    }
}
