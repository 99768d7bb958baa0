/*
 * Per-entity editor state (clip plane toggle, view parameters, working context and view rotation)
 * kept in a settings cache that Init creates; GetOrCreate needs Init to have run first, because
 * _Cache is null until then.
 */
using OCC = TELVIBEX.Occt;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Serialization;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Editors.Shapes;

[SerializeType]
class EntityEditorSettings {
    [AutoRegister]
    static public void Init() {
        _Cache = new EntityInstanceSettingsCache<EntityEditorSettings>( "Tools\\EntityEditorSettings", 2 );
    }

    [SerializeMember]
    public bool ClipPlaneEnabled { get; set; } = true;

    [SerializeMember]
    public double[] ViewParameters { get; set; }

    [SerializeMember]
    public WorkingContext WorkingContext { get; set; }

    [SerializeMember]
    public double ViewRotation { get; set; }

    static private EntityInstanceSettingsCache<EntityEditorSettings> _Cache;
    /// <summary>
    /// Delegates entirely to the cache, so the rules for finding or creating the settings of an
    /// entity live there.
    /// </summary>
    static public EntityEditorSettings GetOrCreate( Entity entity ) => _Cache.GetOrCreate( entity );
}
