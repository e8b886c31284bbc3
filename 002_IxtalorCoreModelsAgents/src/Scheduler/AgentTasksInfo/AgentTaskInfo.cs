/*
 * Task description for an agent: the script and its type, the userspace, variables, labels, holder
 * details and a global storage string. Storage<T> reads that string back as JSON, which mirrors
 * AgentTaskResult.SetJsonStorage writing it with camelCase names. Several older members remain
 * only as obsolete properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskHolders;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskStorage;

namespace Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo
{
    public class AgentTaskInfo
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public AgentTaskScriptTypes ScriptType { get; set; }
        public string Script { get; set; } = string.Empty;
        public long UserspaceId { get; set; }
        public string UserspaceDomain { get; set; } = string.Empty;
        public IEnumerable<AgentTaskVariable> Variables { get; set; } = Enumerable.Empty<AgentTaskVariable>();
        public IEnumerable<string> Labels { get; set; } = Enumerable.Empty<string>();
        public AgentTaskGlobalStorage GlobalStorage { get; set; } = new AgentTaskGlobalStorage();
        
        /// <summary>
        /// Returns null when the stored text is null, empty or whitespace, and otherwise
        /// deserializes it. The default options match property names case-sensitively, so camelCase
        /// text needs options such as JsonHelper.CamelCaseOptions to fill PascalCase properties.
        /// For example, without them {"count":3} leaves Count at its default.
        /// </summary>
        public T? Storage<T>(JsonSerializerOptions? options = null)
            where T : class
        {
            return string.IsNullOrWhiteSpace(GlobalStorage.Value)
                ? null
                : JsonSerializer.Deserialize<T>(GlobalStorage.Value, options);
        }

        /// <summary>
        /// Тип расписания
        /// </summary>
        [System.Obsolete("The Type property is deprecated. Use the ScriptType property instead.")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public AgentTaskTypes Type { get; set; }

        /// <summary>
        /// Владелец задачи
        /// </summary>
        [System.Obsolete("The OwnerInfo property is deprecated. Use the HolderInfo property instead.")]
        public AgentTaskOwnerInfo OwnerInfo { get; set; } = new AgentTaskOwnerInfo();

        /// <summary>
        /// Владелец задачи
        /// </summary>
        public AgentTaskHolderInfo HolderInfo { get; set; } = new AgentTaskHolderInfo();

        /// <summary>
        /// Время последнего запуска.
        /// </summary>
        [System.Obsolete("The LastExecutedAt property is deprecated.")]
        public System.DateTimeOffset? LastExecutedAt { get; set; }

        /// <summary>
        /// Последний статус выполнения.
        /// </summary>
        [System.Obsolete("The LastStatus property is deprecated.")]
        public AgentTaskExecutingStatuses LastStatus { get; set; }

        /// <summary>
        /// Последнее сообщение.
        /// </summary>
        [System.Obsolete("The LastMessage property is deprecated.")]
        public string? LastMessage { get; set; }
    }
}
