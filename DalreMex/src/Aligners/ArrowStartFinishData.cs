namespace DalreMex.Aligners
{
    /// <summary>The arrow of an IPR gap as stored with a tooth's revision (IPRData.ArrowData); nothing reads its parts.</summary>
    public class ArrowStartFinishData
    {
    }
}
