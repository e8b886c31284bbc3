using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;
using Ixtalor.Core.Models.Agents.Api.Converters;
using Ixtalor.Core.Models.Agents.Api.Labels;
using Ixtalor.Models.Abstractions;
using Ixtalor.Models.Abstractions.DataAnnotations;
using Ixtalor.SharedEntity.Models;

namespace Ixtalor.Core.Models.Agents.Api.Coordinators
{
    /// <summary>
    /// Параметры для редактирования данных координатора.
    /// </summary>
    public class CoordinatorPutViewModel : SharedEntityPostViewModel
    {
        /// <summary>
        /// Имя координатора.
        /// </summary>
        [Required(ErrorMessage = "Coordinator name is required.")]
        [JsonConverter(typeof(TrimmingConverter))]
        public string Name { get; set; } = string.Empty;
        
        /// <summary>
        /// Срок годности ключа координатора.
        /// </summary>
        public DateTimeOffset? ExpireAt { get; set; }

        /// <summary>
        /// Метки, привязанные к координатору.
        /// </summary>
        public IEnumerable<LabelPostViewModel> Labels { get; set; } = Enumerable.Empty<LabelPostViewModel>();

        /// <summary>
        /// Рабочая группа, которая имеет права на управление координатором.
        /// </summary>
        [BasicIdRequired(ErrorMessage = "Agent owner work group is required.")]
        [BasicIdRange(1, long.MaxValue, ErrorMessage = "Invalid agent owner work group identifier value.")]
        public BasicIdPostViewModel OwnerWorkGroup { get; set; } = new BasicIdPostViewModel();

        /// <summary>
        /// Признак указывающий нужно ли при смене владельца, у прежнего владельца, сохранять полные права   
        /// </summary>
        public bool PreviousOwnerFullGrants { get; set; } = true;
    }
}
