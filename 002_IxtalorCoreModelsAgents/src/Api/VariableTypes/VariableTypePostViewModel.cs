using System.ComponentModel.DataAnnotations;

namespace Ixtalor.Core.Models.Agents.Api.VariableTypes
{
    /// <summary>
    /// Request body for creating a variable type.
    /// </summary>
    public class VariableTypePostViewModel
    {
        /// <summary>
        /// Имя типа переменной. Уникальный параметр, одновременно с именем спейса, в котором находится тип переменной.
        /// </summary>
        [Required(ErrorMessage = "The variable type name is required.")]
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
        /// Идентификатор рабочей группы типа переменной.
        /// </summary>
        [Required(ErrorMessage = "The variable type owner work group is required.")]
        [Range(1, long.MaxValue, ErrorMessage = "Invalid variable type owner work group identifier value.")]
        public long OwnerWorkGroupId { get; set; }
    }
}
