/*
 * Base for predicates that decide whether a received message matches an expected form.
 */
namespace MelveNix.src.j1939.Messages
{
    public abstract class FormatChecker
    {
        protected FormatChecker()
        {

        }

        public abstract bool CheckFormat(J1939Message msg);
    }
}
