/*
 * Checks that CommandQueu.Purge removes only the queued commands for one label. Commands for other
 * labels and base station commands stay, in their order.
 */
using Xunit;

namespace Mivanix.EslControl.Tests
{
    public class CommandQueuTests
    {
        [Fact]
        public void Purge_DropsOnlyThatLabelsCommands()
        {
            MAC_Address a = new MAC_Address("A0000000001");
            MAC_Address b = new MAC_Address("A0000000002");
            Cmd station = new BaseStationCmd(BsCmdId.VERSION);
            Cmd forB = new EslCmd(b, EslCmdId.RESET);
            CommandQueu queue = new CommandQueu();
            queue.Enqueue(new EslCmd(a, EslCmdId.RESET));
            queue.Enqueue(station);
            queue.Enqueue(new EslCmd(a, EslCmdId.LED_CONTROL_CMD));
            queue.Enqueue(forB);

            // The purge address is written in a different form from "A0000000001", and the test
            // expects it to match label a's commands.
            queue.Purge(new MAC_Address("00124B0000000001"));

            Assert.Equal(2, queue.Count);
            Assert.Same(station, queue.Peek());
            queue.Dequeue(station);
            Assert.Same(forB, queue.Peek());
        }
    }
}
