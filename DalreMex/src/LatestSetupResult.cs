namespace DalreMex
{
    /// <summary>
    /// A setup the session knows of (the window's latestSetupResults): its name, session and arch notes; Notes is the JSON of
    /// the note pages. Guest mode builds one per local profile setup.
    /// </summary>
    public class LatestSetupResult
    {
        public int CaseId { get; set; }
        public string LatestSetupName { get; set; }
        public string SessionId { get; set; }
        public int IsActiveSetup { get; set; }
        public string NotUpper { get; set; }
        public string NotLower { get; set; }
        public object SetUpUpper { get; set; }
        public object SetUpLower { get; set; }
        public string Notes { get; set; }
    }
}
