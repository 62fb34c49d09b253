// Stand-in for the Unity player: boots the game's [RuntimeInitializeOnLoadMethod] methods and runs frames until Application.Quit.
using UnityEngine.StandIn;

static class Program
{
    static int Main()
    {
        Loop.Boot(typeof(Talsaro.Game).Assembly);
        return Loop.Run();
    }
}
