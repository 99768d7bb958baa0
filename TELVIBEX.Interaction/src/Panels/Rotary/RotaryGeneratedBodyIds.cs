/*
 * Records the Guids of bodies created by a rotary feature under a local-settings key, so they can
 * be removed from the current document later. Save overwrites the stored list. CleanupDocument
 * loads the list, deletes the matching bodies and then stores an empty list. Both methods return
 * silently when there is no current context or the key is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Panels.Rotary
{
    /// <summary>记录旋转功能生成的 body Guid，便于之后从文档中清理。</summary>
    [SerializeType]
    public sealed class RotaryGeneratedBodyIds
    {
        [SerializeMember]
        public List<Guid> Ids { get; set; } = new List<Guid>();

        /// <summary>
        /// Null bodies are skipped, and a null sequence stores an empty list, which clears any
        /// earlier record.
        /// </summary>
        public static void Save(string settingsKey, IEnumerable<Body> bodies)
        {
            var coreContext = CoreContext.Current;
            if (coreContext == null || string.IsNullOrEmpty(settingsKey))
            {
                return;
            }

            var state = new RotaryGeneratedBodyIds
            {
                Ids = bodies?.Where(b => b != null).Select(b => b.Guid).ToList() ?? new List<Guid>()
            };
            coreContext.SaveLocalSettings(settingsKey, state);
        }

        public static void CleanupDocument(string settingsKey)
        {
            var coreContext = CoreContext.Current;
            var document = coreContext?.Document;
            if (coreContext == null || document == null || string.IsNullOrEmpty(settingsKey))
            {
                return;
            }

            var state = coreContext.LoadLocalSettings<RotaryGeneratedBodyIds>(settingsKey);
            // If nothing was recorded, it returns without writing settings.
            if (state?.Ids == null || state.Ids.Count == 0)
            {
                return;
            }

            // The set makes each membership check constant-time while the whole document is
            // scanned.
            var ids = new HashSet<Guid>(state.Ids);
            var bodiesToDelete = new List<InteractiveEntity>();
            // Matches are collected first and deleted in one call after the loop, so the document
            // is not changed while it is being enumerated.
            foreach (var entity in document)
            {
                if (entity is Body body && ids.Contains(body.Guid))
                {
                    bodiesToDelete.Add(body);
                }
            }

            if (bodiesToDelete.Count > 0)
            {
                document.SafeDelete(bodiesToDelete);
            }

            // The record is reset even when no bodies matched, so Guids of bodies that no longer
            // exist are dropped and a repeat cleanup finds nothing.
            coreContext.SaveLocalSettings(settingsKey, new RotaryGeneratedBodyIds());
        }
    }
}
