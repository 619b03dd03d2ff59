namespace DalreMex.Models
{
    /// <summary>The record FindLastActiveRevision answers with: Data holds the case's CloudRevisions JSON.</summary>
    public class SetupRevisionViewModel
    {
        public string Data { get; set; }
    }
}
