/*
 * Plain data holder with an id, a ut number and a by string that starts empty rather than null.
 */
namespace Daltarex
{
    public class ExtinctionRecord
    {
        public string id;
        public double ut;
        public string by = "";
    }
}
