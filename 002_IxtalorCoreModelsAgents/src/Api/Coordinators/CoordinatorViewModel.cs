using System;
using System.Collections.Generic;
using System.Linq;
using Ixtalor.Core.DbModelTracking.Models.v2;
using Ixtalor.Core.Models.Agents.Api.Labels;
using Ixtalor.Core.Models.Agents.Api.WorkGroups;
using Ixtalor.SharedEntity.Models;

namespace Ixtalor.Core.Models.Agents.Api.Coordinators
{
    /// <summary>
    /// Представление координатора.
    /// </summary>
    public class CoordinatorViewModel : SharedEntityViewModel
    {
        /// <summary>
        /// Идентификатор координатора.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Имя координатора.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Ключ координатора, который является уникальным для каждого координатора и устройства. 
        /// Его используют для подключения оборудования к координатору.
        /// </summary>
        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// Рабочая группа, которая имеет права на управление координатором.
        /// </summary>
        public CoordinatorWorkGroupViewModel OwnerWorkGroup { get; set; } = new CoordinatorWorkGroupViewModel();

        /// <summary>
        /// Срок годности ключа координатора.
        /// </summary>
        public DateTimeOffset? ExpireAt { get; set; }

        /// <summary>
        /// Состояние координатора.
        /// </summary>
        public CoordinatorStateViewModel State { get; set; } = new CoordinatorStateViewModel();

        /// <summary>
        /// Метки, привязанные к координатору.
        /// </summary>
        public IEnumerable<LabelViewModel> Labels { get; set; } = Enumerable.Empty<LabelViewModel>();
        
        /// <summary>
        /// Доступы.
        /// </summary>
        public IEnumerable<string> Grants { get; set; } = Enumerable.Empty<string>();
        
        /// <summary>
        /// Информация, созданная/модифицированная при создании/модификации таск-службы.
        /// </summary>
        public TrackedEntityViewModel EntityInfo { get; set; } = new TrackedEntityViewModel();
    }
}
