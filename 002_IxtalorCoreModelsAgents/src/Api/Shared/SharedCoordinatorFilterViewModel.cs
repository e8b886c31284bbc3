using System.Collections.Generic;

namespace Ixtalor.Core.Models.Agents.Api.Shared
{
    /// <summary>
    /// Параметры фильтрации запроса, с помощью которого происходит поиск данных о доступах к определенному координатору в заданных рабочих группах.
    /// </summary>
    public class SharedCoordinatorFilterViewModel
    {
        /// <summary>
        /// Идентификаторы рабочих групп, к которым нужно получить данные о доступах.
        /// </summary>
        public IEnumerable<long>? WorkGroupIds { get; set; }
    }
}
