/*
 * Data for one requested action on a tooth: direction, a numeric amount and a message.
 */
namespace GarroLix.Modeling
{
    public class SmileStudioActions
    {
        public Actions Action { get; set; }
        public string ToothId { get; set; }
        public Directions  Direction { get; set;}
        public double Number { get; set; }
        public string Message { get; set; }
    }
}
