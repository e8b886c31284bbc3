using System.Collections.Generic;
using Ixtalor.Core.Models.Agents.Api.WorkGroups;

namespace Ixtalor.Core.Models.Agents.Api.Shared
{
    /// <summary>
    /// Данные о доступах к координатору в заданной рабочей группе.
    /// </summary>
    public class SharedToViewModel
    {
        /// <summary>
        /// Рабочая группа, которая имеет доступ к координатору.
        /// </summary>
        public CoordinatorWorkGroupViewModel WorkGroup { get; set; } = new CoordinatorWorkGroupViewModel();

        /// <summary>
        /// Доступы к координатору в рабочей группе.
        /// </summary>
        public IEnumerable<string> Grants { get; set; } = new string[] { };
    }
}
