namespace Ixtalor.Core.Models.Agents.Api.WorkGroups
{
    /// <summary>
    /// Представление рабочей группы, связанной с координатором.
    /// </summary>
    public class CoordinatorWorkGroupViewModel
    {
        /// <summary>
        /// Идентификатор рабочей группы.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Идентификатор рабочей группы, подписанной на сущность координатора.
        /// </summary>
        public long ManagerId { get; set; }

        /// <summary>
        /// Имя рабочей группы.
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }
}
