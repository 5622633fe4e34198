// Stand-in for Rewired (not Rewired): a player with its controller helper.
namespace Rewired
{
    public class Player
    {
        public class ControllerHelper
        {
            public bool hasKeyboard = true;
        }

        public string name;
        public readonly ControllerHelper controllers = new ControllerHelper();
    }
}
