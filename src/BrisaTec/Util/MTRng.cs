/*
 * Serializes every draw from an Rng that several threads share by locking the wrapped generator
 * around each call. Each draw therefore advances the one shared seed without interleaving with
 * another thread's draw. The copy constructor reads the source's seed under that same lock.
 */
namespace BrisaTec.Util
{
	/// <summary>
	/// An Rng that several threads may share: every call holds a lock.
	/// </summary>
	public class MTRng : IRng
	{
		/// <summary>
		/// Also serves as the lock for every call; being private, only this class ever takes it.
		/// </summary>
		private readonly Rng rng;

		public MTRng(uint seed)
		{
			rng = new Rng(seed);
		}

		public MTRng(MTRng other)
		{
			// Holding the source's lock reads its seed between draws, so the copy goes on with
			// exactly the sequence the source would produce next.
			lock (other.rng)
			{
				rng = new Rng(other.rng);
			}
		}

		public void SetSeed(ulong seed) { lock (rng) { rng.SetSeed(seed); } }
		public double GenerateDouble() { lock (rng) { return rng.GenerateDouble(); } }
		public double GenerateDouble(double range) { lock (rng) { return rng.GenerateDouble(range); } }
		public string GenerateString(string chars, int length) { lock (rng) { return rng.GenerateString(chars, length); } }
		public int GenerateInt() { lock (rng) { return rng.GenerateInt(); } }
		public int GenerateInt(int max) { lock (rng) { return rng.GenerateInt(max); } }
		public int GenerateInt(int min, int max) { lock (rng) { return rng.GenerateInt(min, max); } }
		/// <summary>
		/// GenerateLong and GenerateDouble step the seed twice, once per 32-bit half, and the lock
		/// keeps another thread's draw from landing between those steps.
		/// </summary>
		public long GenerateLong() { lock (rng) { return rng.GenerateLong(); } }
		public long GenerateLong(long max) { lock (rng) { return rng.GenerateLong(max); } }
		public long GenerateLong(long min, long max) { lock (rng) { return rng.GenerateLong(min, max); } }
		public float GenerateSingle() { lock (rng) { return rng.GenerateSingle(); } }
		public float GenerateSingle(float range) { lock (rng) { return rng.GenerateSingle(range); } }
		public float GenerateSingle(float min, float max) { lock (rng) { return rng.GenerateSingle(min, max); } }
		public uint GenerateUint() { lock (rng) { return rng.GenerateUint(); } }
		public uint GenerateUint(uint max) { lock (rng) { return rng.GenerateUint(max); } }
		public uint GenerateUint(uint min, uint max) { lock (rng) { return rng.GenerateUint(min, max); } }
		public ulong GenerateUlong() { lock (rng) { return rng.GenerateUlong(); } }
	}
}
