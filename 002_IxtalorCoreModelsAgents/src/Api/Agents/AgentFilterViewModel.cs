using System;
using System.Collections.Generic;
using Ixtalor.Core.Models.Agents.Types;

namespace Ixtalor.Core.Models.Agents.Api.Agents
{
    /// <summary>
    /// Параметры фильтрации агентов.
    /// </summary>
    public class AgentFilterViewModel
    {
        /// <summary>
        /// Идентификаторы агентов.
        /// </summary>
        public virtual IEnumerable<Guid>? Ids { get; set; }

        /// <summary>
        /// Идентификаторы координаторов.
        /// </summary>
        public virtual IEnumerable<long>? CoordinatorIds { get; set; }

        /// <summary>
        /// Типы операционных систем.
        /// </summary>
        public virtual IEnumerable<OperationSystemType>? OperationSystemTypes { get; set; }

        /// <summary>
        /// Статусы агентов.
        /// </summary>
        public virtual IEnumerable<AgentStatus>? Statuses { get; set; }

        /// <summary>
        /// Имена меток.
        /// </summary>
        public virtual IEnumerable<string>? LabelNames { get; set; }
    }
}
