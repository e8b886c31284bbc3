using System.Collections.Generic;

namespace Ixtalor.Core.Models.Agents.Api.Coordinators
{
    /// <summary>
    /// Параметры фильтрации для запроса координаторов.
    /// </summary>
    public class CoordinatorFilterViewModel
    {
        /// <summary>
        /// Список идентификаторов координаторов.
        /// </summary>
        public virtual IEnumerable<long>? Ids { get; set; }

        /// <summary>
        /// Список имен координаторов.
        /// </summary>
        public virtual IEnumerable<string>? Names { get; set; }

        /// <summary>
        /// Список ключей координаторов.
        /// </summary>
        public virtual IEnumerable<string>? Keys { get; set; }

        /// <summary>
        /// Список идентификаторов рабочих групп, которые имеют права управлять координаторами. 
        /// </summary>
        public virtual IEnumerable<long>? OwnerWorkGroupIds { get; set; }

        /// <summary>
        /// Доступные идентификаторы рабочих групп.
        /// </summary>
        public IEnumerable<long>? WorkGroupIds { get; set; }
    }
}
