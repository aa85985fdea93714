using System.Text.RegularExpressions;
using HamsterInput.Services;
using Xunit;

namespace HamsterInput.Tests
{
    public class InputServiceTests
    {
        [Fact]
        public void MoveMovesThePointer()
        {
            using var x = new XEvents();
            var (x0, y0) = XEvents.Pointer();

            new InputService().ProcessMessage("{\"type\":\"move\",\"dx\":12,\"dy\":-5}");

            Assert.Equal((x0 + 12, y0 - 5), XEvents.Pointer());
        }

        [Fact]
        public void ComboPressesInOrderAndReleasesInReverse()
        {
            using var x = new XEvents();
            new InputService().ProcessMessage("{\"type\":\"keys\",\"keys\":[\"Ctrl\",\"Shift\",\"F5\"]}");

            Wait.Until(() => Regex.Matches(x.Output, "KeyRelease").Count == 3);
            var events = Regex.Matches(x.Output, @"(Key\w+) event.*\n.*\n.*keysym 0x\w+, (\w+)")
                .Select(m => m.Groups[1].Value + " " + m.Groups[2].Value);
            Assert.Equal(
                ["KeyPress Control_L", "KeyPress Shift_L", "KeyPress F5", "KeyRelease F5", "KeyRelease Shift_L", "KeyRelease Control_L"],
                events);
        }

        [Fact]
        public void BadMessagesAreSkippedWithoutInput()
        {
            using var x = new XEvents();
            var before = x.Output.Length;
            var input = new InputService();

            input.ProcessMessage("{ not json");
            input.ProcessMessage("{\"type\":\"fly\"}");
            input.ProcessMessage("{\"type\":\"keys\",\"keys\":[\"Ctrl\",\"Nope\"]}");
            input.ProcessMessage("{\"type\":\"click\",\"button\":\"side\"}");
            // 标记：之后看到的第一个事件必须就是它
            input.ProcessMessage("{\"type\":\"keys\",\"keys\":[\"Esc\"]}");

            Wait.Until(() => x.Output.Contains("Escape"));
            var after = x.Output[before..];
            Assert.Single(Regex.Matches(after, "KeyPress"));
            Assert.DoesNotContain("Button", after);
            Assert.DoesNotContain("Control_L", after);
        }
    }
}
