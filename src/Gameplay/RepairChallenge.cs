using UnityEngine;

namespace GarteTo.Gameplay
{
	// The Collector's timed mend: a cursor shuttles a bar while a short zone
	// waits. Stateless — position is a pure function of elapsed time, so the
	// owner and any observer agree on what a press found, and nothing needs
	// to be sent per attempt.
	public static class RepairChallenge
	{
		// How long one target stands still. After this a fresh target
		// appears, the shuttle restarts and its speed changes.
		public const float RoundDuration = 2.65f;
		public const float WindowWidth = 0.13f;	// fraction of the bar
		public const float RepairAmount = 4f;
		public const float AttemptCooldown = 0.55f;

		// Round n runs at 0.8 + 0.95·frac(n·φ + 0.17) bar lengths per second;
		// the target sits at 0.18 + 0.64·frac(n·(2 − φ) + 0.31). Golden-ratio
		// spacing spreads both evenly across rounds, derived from the clock
		// alone.
		public static int Round(double elapsed) =>
			Mathf.Max(0, Mathf.FloorToInt((float)elapsed / RoundDuration));
		public static float Target(int round) =>
			0.18f + Mathf.Repeat(round * 0.381966f + 0.31f, 1f) * 0.64f;
		public static float Speed(int round) =>
			0.8f + Mathf.Repeat(round * 0.618034f + 0.17f, 1f) * 0.95f;
		// ping-pong 0..1, restarted each round, as a pure function so the
		// owner and any observer agree on what a press found.
		public static float Cursor(double elapsed)
		{
			int round = Round(elapsed);
			return Mathf.PingPong(Mathf.Max(0f, (float)(elapsed - round * RoundDuration)) * Speed(round), 1f);
		}
		public static bool Hit(double elapsed) =>
			Mathf.Abs(Cursor(elapsed) - Target(Round(elapsed))) <= WindowWidth * 0.5f;
	}
}
