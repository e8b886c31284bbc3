using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtalor.Core.Models.Agents.Scheduler.AgentTaskHolders
{
    /// <summary>
    /// Данные, используемые для выполнения таск-службы.
    /// </summary>
    [System.Obsolete("The AgentTaskOwnerInfo class is deprecated. Use the AgentTaskHolderInfo class instead")]
    public class AgentTaskOwnerInfo
    {
        /// <summary>
        /// Идентификатор рабочей группы указанного типа владельца задачи.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Тип владельца задачи.
        /// </summary>
        public AgentTaskOwnerTypes Type { get; set; }

        /// <summary>
        /// Параметры владельца. Пункт назначения после завершения выполнения. Способ их чтения зависит от его типа.
        /// </summary>
        public JObject Parameters { get; set; } = new JObject();
    }
}
