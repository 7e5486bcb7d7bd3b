/*
 * Drives press-and-hold repetition for one keyed button: after Begin, Tick fires 0.4 s later, then
 * every 0.08 s.
 */
namespace AstralSkies {
	internal sealed class ButtonRepeat {
		public string Key { get; private set; }
		private double next;
		private bool stopped;
		public void Begin(string key, double now) { Key = key; next = now + .4; stopped = false; }
		public bool Tick(string key, double now, bool held, bool inside) {
			if (Key != key) return false;
			// Releasing or leaving stops repetition until the next Begin.
			if (!held || !inside) { stopped = true; return false; }
			if (stopped || now < next) return false;
			next = now + .08; return true;
		}
		public void Reset() { Key = null; stopped = false; next = 0; }
	}
}
