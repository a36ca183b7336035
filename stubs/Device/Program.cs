// Stand-in for the coding-block hardware: `Device "init, forward 20, right, forward 10, left, check" [--wait SECONDS]`.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allavex.CodingBlock.Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var words = new List<string>(args);
            int wait = 120;
            int at = words.IndexOf("--wait");
            if (at >= 0 && at + 1 < words.Count)
            {
                wait = int.Parse(words[at + 1]);
                words.RemoveRange(at, 2);
            }
            string program = string.Join(" ", words);
            if (program.Trim().Length == 0)
            {
                Console.Error.WriteLine("usage: Device \"init, forward 20, right, forward 10, left, check\" [--wait SECONDS]");
                return 2;
            }

            using var device = new BlockDevice();
            Console.WriteLine($"port: {device.PortPath}");
            Console.WriteLine("(stand-in for the coding-block hardware: choose this port in the game's port list)");
            Console.Out.Flush();
            var answers = device.Play(program, Console.Out, wait * 1000);
            var blocks = BlockDevice.Parse(program);
            return blocks.Where((b, i) => b.Answered && answers[i] == null).Any() ? 1 : 0;
        }
    }
}
