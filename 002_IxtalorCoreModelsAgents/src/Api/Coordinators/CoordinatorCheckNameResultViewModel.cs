namespace Ixtalor.Core.Models.Agents.Api.Coordinators
{
    /// <summary>
    /// Результат проверки на уникальность имени координатора.
    /// </summary>
    public class CoordinatorCheckNameResultViewModel
    {
        /// <summary>
        /// Имя координатора.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Признак указывающий, является ли имя уникальным.
        /// </summary>
        public bool IsUnique { get; set; }
    }
}
