/*
 * Locates the head transform of a body's model by trying, in order: a bone named "mixamorig:Head",
 * the head bone of a humanoid Animator, "head.x", "Bip001 Head", then ChildLocator entries "Head"
 * or "head". At each step an active object is preferred over an inactive one. The out parameter
 * reports which step succeeded. It stays "table" when nothing is found or the body has no model.
 */
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal static class JujutsuHead
    {
        internal static Transform Find(CharacterBody body, out string source)
        {
            // Set up front so callers see "table" whenever null is returned.
            source = "table";
            Transform root = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!root)
            {
                return null;
            }

            Transform exact = FindExact(root, "mixamorig:Head");
            if (exact)
            {
                source = "mixamorig:Head";
                return exact;
            }

            // Includes inactive animators. The first active head bone wins; otherwise the first
            // inactive one found is kept as a fallback.
            Animator[] animators = root.GetComponentsInChildren<Animator>(true);
            Transform humanHead = null;
            for (int i = 0; i < animators.Length; i++)
            {
                Animator animator = animators[i];
                if (!animator || !animator.isHuman)
                {
                    continue;
                }

                Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
                if (!head)
                {
                    continue;
                }

                if (head.gameObject.activeInHierarchy)
                {
                    source = "humanoid";
                    return head;
                }

                if (!humanHead)
                {
                    humanHead = head;
                }
            }

            if (humanHead)
            {
                source = "humanoid";
                return humanHead;
            }

            exact = FindExact(root, "head.x");
            if (exact)
            {
                source = "head.x";
                return exact;
            }

            exact = FindExact(root, "Bip001 Head");
            if (exact)
            {
                source = "Bip001 Head";
                return exact;
            }

            ChildLocator locator = root.GetComponent<ChildLocator>();
            if (locator)
            {
                // Tries the capitalised name first, then the lower-case one.
                exact = locator.FindChild("Head") ?? locator.FindChild("head");
                if (exact)
                {
                    source = "childLocator";
                    return exact;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first active match in a depth-first, parent-before-children search. If none
        /// is active, it returns the first inactive match seen, or null.
        /// </summary>
        private static Transform FindExact(Transform root, string name)
        {
            Transform inactive = null;
            Transform active = Walk(root, name, ref inactive);
            return active ? active : inactive;
        }

        /// <summary>
        /// Stops at the first active match. Inactive matches are recorded through the ref parameter
        /// only if none was recorded yet, and the search continues past them.
        /// </summary>
        private static Transform Walk(Transform node, string name, ref Transform inactive)
        {
            if (node.name == name)
            {
                if (node.gameObject.activeInHierarchy)
                {
                    return node;
                }

                if (!inactive)
                {
                    inactive = node;
                }
            }

            for (int i = 0; i < node.childCount; i++)
            {
                Transform active = Walk(node.GetChild(i), name, ref inactive);
                if (active)
                {
                    return active;
                }
            }

            return null;
        }
    }
}
