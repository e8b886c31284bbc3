using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Ixtalor.Core.Models.Agents.Api.Converters;

namespace Ixtalor.Core.Models.Agents.Api.Coordinators
{
    /// <summary>
    /// Параметры проверки на уникальность имени координатора.
    /// </summary>
    public class CoordinatorCheckNamePostViewModel
    {
        /// <summary>
        /// Имя координатора для проверки.
        /// </summary>
        [Required(ErrorMessage = "Coordinator name is required.")]
        [JsonConverter(typeof(TrimmingConverter))]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Идентификатор рабочей группы, которая имеет права на управление координатором.
        /// </summary>
        [Range(1, long.MaxValue, ErrorMessage = "Wrong work group ID.")]
        public long OwnerWorkGroupId { get; set; }
    }
}
