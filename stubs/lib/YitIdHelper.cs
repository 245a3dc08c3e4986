// 替身（stand-in）：外部包 Yitter.IdGenerator，包源里没有，只实现本程序调用的成员。
// 雪花式 ID：毫秒时间戳 | 工作机 ID | 同一毫秒内的序号，单进程内唯一且递增。
using System;

namespace Yitter.IdGenerator
{
    public class IdGeneratorOptions
    {
        public IdGeneratorOptions(ushort workerId)
        {
            WorkerId = workerId;
            WorkerIdBitLength = 6;
        }

        public ushort WorkerId { get; set; }
        public byte WorkerIdBitLength { get; set; }
    }

    public static class YitIdHelper
    {
        /// <summary>
        /// The sequence width is fixed at 12 bits in this stub, unlike Yitter.IdGenerator, where
        /// IdGeneratorOptions.SeqBitLength sets it.
        /// </summary>
        private const int SequenceBitLength = 12;
        private static readonly DateTime BaseTime = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly object Sync = new object();
        private static IdGeneratorOptions _options = new IdGeneratorOptions(0);
        private static long _lastMilliseconds;
        private static long _sequence;

        public static void SetIdGenerator(IdGeneratorOptions options)
        {
            if (options.WorkerIdBitLength < 1 || options.WorkerIdBitLength > 15 || options.WorkerId >= (1 << options.WorkerIdBitLength))
            {
                throw new ArgumentException("WorkerId " + options.WorkerId + " 超出 WorkerIdBitLength " + options.WorkerIdBitLength + " 位的范围");
            }
            lock (Sync)
            {
                _options = options;
            }
        }

        public static long NextId()
        {
            lock (Sync)
            {
                var milliseconds = (long)(DateTime.UtcNow - BaseTime).TotalMilliseconds;
                if (milliseconds > _lastMilliseconds)
                {
                    _lastMilliseconds = milliseconds;
                    _sequence = 0;
                }
                else if (++_sequence >= 1 << SequenceBitLength)
                {
                    // 本毫秒序号用完（或时钟回拨）：借用下一毫秒。
                    _lastMilliseconds++;
                    _sequence = 0;
                }
                return (_lastMilliseconds << (_options.WorkerIdBitLength + SequenceBitLength))
                    | ((long)_options.WorkerId << SequenceBitLength) | _sequence;
            }
        }
    }
}
