// The start: does what loading the main scene does in Unity, then runs the player loop until standard input ends.
using System.Threading;
using StandIn;

Host.Reset();
Host.StartInputPump();
Scene.Load();
while (!Host.InputEnded)
{
    Host.Frame();
    Thread.Sleep(16);
}
Host.Frame();
