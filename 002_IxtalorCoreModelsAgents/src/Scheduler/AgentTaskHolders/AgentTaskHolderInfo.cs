using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtalor.Core.Models.Agents.Scheduler.AgentTaskHolders
{
    /// <summary>
    /// Parameters is a Newtonsoft JObject, not a System.Text.Json element, so serializing this type
    /// needs a serializer that understands JObject.
    /// </summary>
    public class AgentTaskHolderInfo
    {
        /// <summary>
        /// Идентификатор рабочей группы указанного типа владельца задачи.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Тип владельца задачи.
        /// </summary>
        public AgentTaskHolderTypes Type { get; set; }

        /// <summary>
        /// Параметры владельца. Пункт назначения после завершения выполнения. Способ их чтения зависит от его типа.
        /// </summary>
        public JObject Parameters { get; set; } = new JObject();
    }
}
