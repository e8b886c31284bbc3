using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Ixtalor.Core.Models.Agents.Api.Labels;
using Ixtalor.Core.Models.Agents.Types;

namespace Ixtalor.Core.Models.Agents.Api.Agents
{
    /// <summary>
    /// Представление агента для списка.
    /// </summary>
    public class AgentListViewModel
    {
        /// <summary>
        /// Сгенерированный уникальный идентификатор агента
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Название агента. 
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Описание.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Тип агента
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public AgentType Type { get; set; }

        /// <summary>
        /// Метки
        /// </summary>
        public IEnumerable<LabelViewModel> Labels { get; set; } = Enumerable.Empty<LabelViewModel>();

        /// <summary>
        ///Операционная система. 
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public OperationSystemType OperationSystemType { get; set; }

        /// <summary>
        ///Версия агента. 
        /// </summary>
        public string? Version { get; set; }

        /// <summary>
        /// Кол-во слотов
        /// </summary>
        public int SlotsCount { get; set; }

        /// <summary>
        /// Статус активности
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public AgentStatus Status { get; set; }

        /// <summary>
        /// Последняя активность
        /// </summary>
        public DateTimeOffset LastOnlineAt { get; set; }
    }
}
