/*
 * Two value types: a rate limiter for requests arriving at an interval, and a clock that weighs
 * revive progress against a bleedout timer.
 */
using System;

namespace RiftSurvivor
{
    internal struct RemoteCadence
    {
        internal const double Allowance = .35;
        private const double SustainedSlack = .9; double next;
        internal bool TryAccept(double now, double interval)
        {
            // Accepts while the schedule is at most .35 s ahead. Each acceptance advances it by
            // 0.9 times the interval, starting no earlier than now minus .35, which caps the
            // credit banked while idle. For example, with interval 1, accepting at 10 sets next to
            // 10.55, so a call at 10.1 is refused and one at 10.2 is accepted.
            if (next > now + Allowance) return false;
            next = Math.Max(next, now - Allowance) + interval * SustainedSlack;
            return true;
        }
    }

    internal struct RescueClock
    {
        internal const int MaxDowns = 3; internal const float ReviveSeconds = 3f, DecayPerSecond = .1f, GroupSpeed = 1.5f;
        internal float Remaining, Progress;
        /// <summary>
        /// The bleedout limit drops with each down: 30 s, then 20 s, then 10 s.
        /// </summary>
        internal static float BleedoutFor(int downNumber) => downNumber <= 1 ? 30 : downNumber == 2 ? 20 : 10;
        internal static RescueClock Start(int downNumber) => new RescueClock { Remaining = BleedoutFor(downNumber) };
        internal void Supply(float amount) => Progress = Math.Min(1, Progress + Math.Max(0, amount));
        /// <summary>
        /// Progress fills in 3 s with one rescuer or 2 s with several. With no rescuers, it decays
        /// .1 per second, and only then does the bleedout time run down.
        /// </summary>
        internal RescueStep Tick(float dt, int rescuers)
        {
            if (Progress >= 1) return RescueStep.Rescued;
            if (rescuers > 0)
            {
                Progress = Math.Min(1, Progress + dt * (rescuers > 1 ? GroupSpeed : 1f) / ReviveSeconds);
                return Progress >= 1 ? RescueStep.Rescued : RescueStep.Waiting;
            }
            Progress = Math.Max(0, Progress - dt * DecayPerSecond);
            Remaining -= dt;
            return Remaining <= 0 ? RescueStep.BledOut : RescueStep.Waiting;
        }
    }
}
