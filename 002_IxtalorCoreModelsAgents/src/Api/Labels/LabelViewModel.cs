namespace Ixtalor.Core.Models.Agents.Api.Labels
{
    /// <summary>
    /// Label as returned by the API.
    /// </summary>
    public class LabelViewModel
    {
        /// <summary>
        /// Название метки. Имя должно быть уникальным.
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }
}
