/*
 * Stand-in for RJW's pawn comp (it can't be had here), in an assembly of its own: Sexualize hands
 * the comp's pawn to the sexualizer.
 */
using Verse;

namespace rjw
{
    public class CompRJW : ThingComp
    {
        public void Sexualize()
        {
            Sexualizer.sexualize_pawn(parent as Pawn);
        }
    }
}
