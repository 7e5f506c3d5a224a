// Stand-in for Unity's player host: the game's arguments stay on the command line, where the game reads them.
public static class Program
{
    public static int Main() { return UnityEngine.PlayerLoop.Run(typeof(Torralia.GameStart).Assembly); }
}
