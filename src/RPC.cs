/*
 * Exposes player moderation actions as JSON-callable methods, each finding a user in the
 * application's user list by ID and sending a text command through the application's WriteLine. An
 * unknown ID returns without sending anything. Ban, kick and kill pass the matched Id, while
 * clearing inventory passes the user's SessionID.
 */
using System.Linq;
using ModuleShared;

namespace ARKModule
{
    public class WebMethods : WebMethodsBase
    {
        private readonly ARKApplication app;
        public WebMethods(ARKApplication app)
        {
            this.app = app;
        }

        [ModuleShared.JSONMethod]
        [ModuleShared.UserAction("Ban player")]
        public void BanUserByID(string ID)
        {
            // FirstOrDefault yields null when no user matches, and the first match when IDs
            // repeat.
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
            {
                return;
            }
            app.WriteLine("banplayer " + user.Id);

        }

        [ModuleShared.JSONMethod]
        [ModuleShared.UserAction("Kick player")]
        public void KickUserByID(string ID)
        {
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
            {
                return;
            }
            app.WriteLine("kickplayer " + user.Id);

        }

        [ModuleShared.JSONMethod]
        [ModuleShared.UserAction("Kill player")]
        public void KillUserByID(string ID)
        {
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
            {
                return;
            }
            app.WriteLine("killplayer " + user.Id);

        }

        [ModuleShared.JSONMethod]
        [ModuleShared.UserAction("Clear Inventory")]
        public void ClearUserInventoryByID(string ID)
        {
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
            {
                return;
            }
            // Unlike the other actions, this addresses the player by SessionID, followed by three
            // fixed true arguments.
            app.WriteLine("clearplayerinventory " + user.SessionID + " true true true");

        }


    }

}
