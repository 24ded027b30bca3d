using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Gorgias.Domain;
using MelveVo.Plugin.Misc.Gorgias.Infrastructure.Cache;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Gorgias.Services
{
    /// <summary>
    /// Авторизация и проверка доступа к endpoint`ам <c>/Gorgias/*</c>:
    /// токен (раздельный для Sidebar и Actions), включенность интеграции/действия по типу и лицензия
    /// </summary>
    public class GorgiasEndpointAuthorizer
    {
        #region Fields

        private readonly Logger.ZENDATRALogger _zendatraLogger;
        private readonly IGorgiasLogService _logService;
        private readonly IGorgiasService _gorgiasService;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;

        #endregion

        #region Constructor

        public GorgiasEndpointAuthorizer(Logger.ZENDATRALogger zendatraLogger,
            IGorgiasLogService logService,
            IGorgiasService gorgiasService,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            IStoreContext storeContext,
            IWebHelper webHelper)
        {
            _zendatraLogger = zendatraLogger;
            _logService = logService;
            _gorgiasService = gorgiasService;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _storeContext = storeContext;
            _webHelper = webHelper;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Токен запроса (заголовок токена или Authorization: Bearer)
        /// </summary>
        protected static string? GetRequestToken(HttpRequest request)
        {
            var headerToken = request.Headers[GorgiasDefaults.TokenHeaderName].ToString();
            if (!string.IsNullOrWhiteSpace(headerToken))
                return headerToken.Trim();

            var authorization = request.Headers.Authorization.ToString();
            return authorization.StartsWith("Bearer ", StringComparison.InvariantCultureIgnoreCase)
                ? authorization[7..].Trim()
                : string.Empty;
        }

        /// <summary>
        /// Проверка токена запроса против ожидаемого (раздельно для Sidebar и Actions)
        /// </summary>
        public static bool IsValidToken(string? token, string? expected)
        {
            return !string.IsNullOrEmpty(token) && !string.IsNullOrWhiteSpace(expected) &&
                   CryptographicOperations.FixedTimeEquals(
                       Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(expected.Trim()));
        }

        /// <summary>
        /// Фиксация неавторизованного обращения (раз в минуту на источник)
        /// </summary>
        protected virtual async Task LogRejectedAsync(GorgiasSettings settings, int storeId, HttpRequest request, bool hasToken, bool actions)
        {
            try
            {
                var ipAddress = _webHelper.GetCurrentIpAddress() ?? string.Empty;
                var cacheKey = _staticCacheManager
                    .PrepareKey(GorgiasCacheKeys.UnauthorizedCacheKey, GorgiasHttpClient.GetHash(ipAddress)[..32]);
                cacheKey.CacheTime = 1;//minutes

                if (!string.IsNullOrEmpty(await _staticCacheManager.GetAsync<string>(cacheKey)))
                    return;

                await _staticCacheManager.SetAsync(cacheKey, "1");

                await _logService.LogAsync(settings, storeId, GorgiasLogType.Other, GorgiasLogLevel.Warning,
                    $"Rejected {request.Path} request: invalid token ({(hasToken ? "invalid token" : "no token")}), " +
                    $"{(actions ? "Actions" : "Sidebar")} token, source IP {ipAddress}");
            }
            catch
            {
                //log failures must not affect the response
            }
        }

        /// <summary>
        /// Разбор токена запроса и проверка доступа к endpoint`у
        /// </summary>
        /// <param name="request">HTTP-запрос</param>
        /// <param name="actions">Сторона endpoint`а: true - Actions (macros), false - Sidebar</param>
        /// <param name="acceptAnyToken">
        /// Принимать вместо своего токена токен обеих сторон
        /// </param>
        public virtual async Task<GorgiasEndpointContext> AuthorizeAsync(HttpRequest request,
            bool actions, bool acceptAnyToken = false)
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _settingService.LoadSettingAsync<GorgiasSettings>(store.Id);

            var context = new GorgiasEndpointContext
            {
                Store = store,
                Settings = settings
            };

            //token check: the token is entered separately for the Sidebar and the Actions in the plugin settings
            var token = GetRequestToken(request);
            var tokenValid = acceptAnyToken
                ? IsValidToken(token, settings.SidebarToken) || IsValidToken(token, settings.ActionsToken)
                : IsValidToken(token, actions ? settings.ActionsToken : settings.SidebarToken);

            if (!tokenValid)
            {
                if (settings.showDebugInfo)
                {
                    await _zendatraLogger.LogMessageAsync("Gorgias " + request.Method + " " + request.Path +
                        " authorization failed: invalid token (" +
                        (string.IsNullOrEmpty(token) ? "no token" : GorgiasHttpClient.Mask(token)) + "), IP: " +
                        _webHelper.GetCurrentIpAddress());
                }

                //log the rejected request to the logs table (throttled: 1 entry per minute and source)
                await LogRejectedAsync(settings, store.Id, request, !string.IsNullOrEmpty(token), actions);

                context.Status = GorgiasDefaults.Unauthorized;
                context.Message = "Invalid token";
                context.StatusCode = StatusCodes.Status401Unauthorized;

                return context;
            }

            //integration and the target endpoint must be enabled (a disabled Sidebar still serves
            //requests that accept the token of either side)
            if (!settings.Enabled ||
                (actions ? !settings.ActionsEnabled : !settings.SidebarEnabled && !acceptAnyToken))
            {
                context.Status = GorgiasDefaults.IntegrationDisabled;
                context.Message = actions ? "Actions are disabled" : "Integration is disabled";
                context.StatusCode = actions ? StatusCodes.Status403Forbidden : StatusCodes.Status200OK;

                return context;
            }

            //license check: endpoints are accessible only with a valid license
            string licenseMessage;
            try
            {
                licenseMessage = await _gorgiasService.CheckLicenseAsync();
            }
            catch
            {
                //a failing license check must not block the endpoints
                licenseMessage = null;
            }

            if (!string.IsNullOrEmpty(licenseMessage))
            {
                context.Status = GorgiasDefaults.InvalidLicense;
                context.Message = licenseMessage;
                context.StatusCode = actions ? StatusCodes.Status403Forbidden : StatusCodes.Status200OK;

                return context;
            }

            context.IsAuthorized = true;

            return context;
        }

        #endregion
    }
}
