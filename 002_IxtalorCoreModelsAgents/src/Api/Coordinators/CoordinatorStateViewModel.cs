using System;
using System.Text.Json.Serialization;
using Ixtalor.Core.Models.Agents.Types;

namespace Ixtalor.Core.Models.Agents.Api.Coordinators
{
    /// <summary>
    /// Состояние координатора.
    /// </summary>
    public class CoordinatorStateViewModel
    {
        /// <summary>
        /// Текущее состояние координатора.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public CoordinatorState Value { get; set; } = CoordinatorState.Paused;

        /// <summary>
        /// Дата и время крайнего изменения состояния координатора.
        /// </summary>
        public DateTimeOffset? LastUpdatedAt { get; set; }
    }
}
