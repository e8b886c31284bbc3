using System.Collections.Generic;

namespace Ixtalor.Core.Models.Agents.Api.Shared
{
    /// <summary>
    /// Параметры запроса для предоставления доступа к координатору заданной рабочей группе.
    /// </summary>
    public class SharedToPostViewModel
    {
        /// <summary>
        /// Идентификатор рабочей группы, для которой предоставляется доступ.
        /// </summary>
        public long WorkGroupId { get; set; }

        /// <summary>
        /// Доступы.
        /// </summary>
        public IEnumerable<string> Grants { get; set; } = new string[] { };
    }
}
