/*
 * Holds armor ratios that other code writes for each player slot, clamped to 0..1. The panel reads
 * them through TryGet.
 */
using System.Collections.Generic;

namespace SquadUI {
	// 外部模块按槽位写入护甲显示比例
	public static class SquadUIArmor {
		private static readonly Dictionary<int, float> s_rel = new Dictionary<int, float>();

		// relative01：相对最大护甲上限的比例，0~1
		public static void Set(int slot, float relative01) {
			try {
				// A negative slot stands for the local player. If that cannot be resolved, nothing
				// is stored.
				if (slot < 0) {
					slot = Player.PlayerManager.GetLocalPlayerSlotIndex();
				}
				if (slot < 0) {
					return;
				}
				s_rel[slot] = relative01 < 0f ? 0f : relative01 > 1f ? 1f : relative01;
			} catch {
			}
		}

		public static void Clear(int slot) {
			try {
				if (slot < 0) {
					slot = Player.PlayerManager.GetLocalPlayerSlotIndex();
				}
				s_rel.Remove(slot);
			} catch {
			}
		}

		public static void ClearAll() {
			try {
				s_rel.Clear();
			} catch {
			}
		}

		// 读取
		internal static bool TryGet(int slot, out float rel) {
			// Returns false for a slot that was never set or has been cleared.
			return s_rel.TryGetValue(slot, out rel);
		}
	}
}
