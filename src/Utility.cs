/*
 * Internal class with only an empty public constructor and no state.
 */
namespace DABRadio
{
    class Utility
    {
        public Utility()
        { }

    }

}
