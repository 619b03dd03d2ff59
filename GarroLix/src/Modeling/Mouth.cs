/*
 * Empty class with no members and a constructor that sets nothing.
 */
namespace GarroLix.Modeling
{
    public class Mouth
    {
        public Mouth()
        {


        }
    }
}
