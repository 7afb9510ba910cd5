/*
 * Pairs an event text with an optional session ID; the one-argument constructor leaves sessionID
 * null.
 */
namespace Veltefen.Tracker
{
    class CustomEvent
    {
        public string evnt;
        public string sessionID;

        public CustomEvent(string evnt)
        {
            this.evnt = evnt;
            this.sessionID = null;
        }

        public CustomEvent(string evnt, string sessionID)
        {
            this.evnt = evnt;
            this.sessionID = sessionID;
        }
    }
}
