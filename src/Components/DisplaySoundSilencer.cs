/*
 * Strips sound from a prefab. It disables and mutes every audio source, blanks the four footstep
 * and footlift event strings on each footstep handler, and destroys components whose type is named
 * AnimationEvents. It then logs these counts together with the names of any audio-related
 * component types that remain.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components {
	internal static class DisplaySoundSilencer {
		internal static void Apply(GameObject prefab, string ownerName) {
			if (!prefab) return;

			var sources = 0;
			foreach (var source in prefab.GetComponentsInChildren<AudioSource>(true)) {
				if (!source) continue;
				source.playOnAwake = false;
				source.mute = true;
				source.enabled = false;
				sources++;
			}

			var footsteps = 0;
			foreach (var handler in prefab.GetComponentsInChildren<FootstepHandler>(true)) {
				if (!handler) continue;
				handler.baseFootstepString = string.Empty;
				handler.sprintFootstepOverrideString = string.Empty;
				handler.baseFootliftString = string.Empty;
				handler.sprintFootliftOverrideString = string.Empty;
				footsteps++;
			}

			var animationEvents = 0;
			// The components are gathered into an array before the loop, so destroying entries
			// does not change what is iterated; the match is by class name only, whatever the
			// namespace.
			foreach (var component in prefab.GetComponentsInChildren<Component>(true)) {
				if (component && string.Equals(component.GetType().Name, "AnimationEvents", StringComparison.Ordinal)) {
					UnityEngine.Object.DestroyImmediate(component);
					animationEvents++;
				}
			}

			Plugin.Log.LogInfo(
				"display: silenced owner=" + ownerName + " sources=" + sources + " " +
				"footsteps=" + footsteps + " animEvents=" + animationEvents + " " +
				"remaining=" + DescribeRemaining(prefab));
		}

		private static string DescribeRemaining(GameObject prefab) {
			// A sorted set lists each type name once, in a stable order.
			var types = new SortedSet<string>(StringComparer.Ordinal);
			foreach (var component in prefab.GetComponentsInChildren<Component>(true)) {
				if (!component) continue;
				var name = component.GetType().Name;
				if (name.IndexOf("Sound", StringComparison.Ordinal) >= 0 ||
					name.IndexOf("Audio", StringComparison.Ordinal) >= 0 ||
					name.IndexOf("Voice", StringComparison.Ordinal) >= 0 ||
					name.IndexOf("Ak", StringComparison.Ordinal) == 0 ||
					name.IndexOf("AnimationEvents", StringComparison.Ordinal) >= 0)
					types.Add(name);
			}

			if (types.Count == 0) return "none";

			var list = new List<string>(types);
			return string.Join(", ", list.ToArray());
		}
	}
}
