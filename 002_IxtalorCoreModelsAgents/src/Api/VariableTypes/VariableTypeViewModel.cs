using Ixtalor.Core.DbModelTracking.Models.v2;

namespace Ixtalor.Core.Models.Agents.Api.VariableTypes
{
    /// <summary>
    /// Variable type as returned by the API, with its tracking information.
    /// </summary>
    public class VariableTypeViewModel
    {
        /// <summary>
        /// Id типа переменной.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Имя типа переменной. Уникальный параметр, одновременно с именем спейса, в котором находится тип переменной.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Описание типа переменной.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Возможность редактирования и удаления типа переменной только системными пользователями.
        /// </summary>
        public bool IsSystem { get; set; }

        /// <summary>
        /// Дата создания и модификации типа переменной.
        /// </summary>
        public TrackedEntityViewModel EntityInfo { get; set; } = new();
    }
}
