using MelveVo.Plugin.Misc.Gorgias.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.Gorgias.Services
{
    /// <summary>
    /// Результат авторизации и проверки доступа к endpoint`ам <c>/Gorgias/*</c>:
    /// активный магаз, его настройки и решение (пройден / отказ с заголовком и кодом ответа).
    /// </summary>
    public class GorgiasEndpointContext
    {
        /// <summary>
        /// Текущий магаз
        /// </summary>
        public Store Store { get; set; }

        /// <summary>
        /// Настройки интеграции Gorgias для текущего магаза
        /// </summary>
        public GorgiasSettings Settings { get; set; }

        /// <summary>
        /// Доступ к endpoint`у разрешен (токен валиден, интегрейшн и действие включены, лицензия действует)
        /// </summary>
        public bool IsAuthorized { get; set; }

        /// <summary>
        /// Заголовок отказа для ответа Gorgias
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Описание отказа для тела ответа
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// HTTP-код ответа при отказе (по умолчанию 200)
        /// </summary>
        public int StatusCode { get; set; } = StatusCodes.Status200OK;
    }
}
