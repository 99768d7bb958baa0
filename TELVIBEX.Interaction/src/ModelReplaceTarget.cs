/*
 * Replaces one supported 2D body in a model with imported geometry and places the new body where
 * the old one sat. The constructor checks the target and records its local bounds. For a Group2D
 * with recorded source dimensions, it also records the scale the group was shown at, then hashes
 * the target's full serialization. TryCommit checks that hash again, turns the imported bodies
 * into one Group2D through PrepareReplacement, and passes the swap to ModelImportCommitService.
 * PrepareReplacement clones each source shape, drops control nodes, applies the original's pen,
 * then scales the group and centres it on the original's bounds.
 */
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Tr = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Interaction;

/// <summary>A single 2D body in a model that can be replaced by imported geometry.</summary>
public sealed class ModelReplaceTarget
{
    /// <summary>
    /// SHA-256 of the target taken at construction; Validate compares it with a fresh hash, so any
    /// edit made since then makes the commit fail.
    /// </summary>
    private readonly byte[] _OriginalFingerprint;
    /// <summary>
    /// Local bounds of the original shape; the replacement is centred on their middle and, for
    /// OriginalObject, stretched to this width and height.
    /// </summary>
    private readonly double _MinX,_MinY,_Width,_Height;

    public ModelImportTarget ImportTarget{get;}
    public Body Original{get;}
    /// <summary>
    /// True only when the original is a Group2D with positive recorded source width and height and
    /// both derived scales are finite.
    /// </summary>
    public bool HasOriginalRatio{get;}
    public double OriginalScaleX{get;}
    public double OriginalScaleY{get;}
    /// <summary>
    /// Counts ports and delay timers skipped by the last PrepareReplacement, at top level and
    /// inside groups; it is reset at the start of each preparation.
    /// </summary>
    public int IgnoredSourceControlNodes{get;private set;}

    /// <summary>
    /// A null body or a null shape fails the pattern, so the result is false.
    /// </summary>
    public static bool Supports(Body body)=>body?.Shape is Shape2D shape&&shape is IResizableShape;

    /// <summary>
    /// A body outside a Model, or on a layer that cannot be found, counts as unlocked.
    /// </summary>
    internal static bool IsTargetLayerLocked(Body body)=>body?.OwnerDocument is Model model
        &&model.Layers.Find(body.LayerId)?.IsLocked==true;

    public ModelReplaceTarget(ModelImportTarget importTarget,Body original)
    {
        ImportTarget=importTarget??throw new System.ArgumentNullException(nameof(importTarget));
        Original=original??throw new System.ArgumentNullException(nameof(original));
        if(!Supports(original))
            throw new System.InvalidOperationException(Tr.T("Replace_ChooseSingle2D"));
        ValidateMembership();
        // Bounds throws on non-finite or negative sizes, so a target with unusable geometry fails
        // here.
        Bounds(original.Shape,out _MinX,out _MinY,out _Width,out _Height);
        if(original.Shape is Group2D group)
        {
            HasOriginalRatio=group.ReplacementSourceWidth>0&&group.ReplacementSourceHeight>0;
            if(HasOriginalRatio)
            {
                // Example: a group shown at 200×100 with recorded source size 100×50 gives scales
                // 2 and 2; OriginalRatio applies these to the new content.
                OriginalScaleX=_Width/group.ReplacementSourceWidth;
                OriginalScaleY=_Height/group.ReplacementSourceHeight;
                HasOriginalRatio=Finite(OriginalScaleX)&&Finite(OriginalScaleY);
            }
        }
        _OriginalFingerprint=Fingerprint(original);
    }

    /// <summary>
    /// A failed serialization, an error logged in the context or null text all become the same
    /// read-failed exception, never partial text.
    /// </summary>
    private static SerializedText SerializeInChunks(object value,SerializationScope scope)
    {
        var writer=new Writer();
        var context=new SerializationContext(scope);
        if(!Serializer.Serialize(writer,value,context)||context.HasErrors)
            throw new System.InvalidOperationException(Tr.T("Replace_ReadFailed"));
        return writer.ToSerializedText()??throw new System.InvalidOperationException(Tr.T("Replace_ReadFailed"));
    }

    //A hash of the full serialization detects later edits to the target.
    static byte[] Fingerprint(Body body)
    {
        // The text is streamed through the hash into Stream.Null, so none of it is kept. The
        // writer leaves the sink open, so disposing it only flushes; FlushFinalBlock then
        // completes the hash before Hash is read.
        using var hash=SHA256.Create();
        using var sink=new CryptoStream(Stream.Null,hash,CryptoStreamMode.Write);
        using(var output=new StreamWriter(sink,new UTF8Encoding(false),16_384,true))
            SerializeInChunks(body,SerializationScope.Full).WriteTo(output);
        sink.FlushFinalBlock();
        return hash.Hash!;
    }

    static T CloneForReplacement<T>(T value)where T:class
    {
        // The copy is made by serializing and deserializing in the InternalClone scope, so later
        // pen and engraving changes act on the deserialized objects, not on the source.
        var reader=new Reader(SerializeInChunks(value,SerializationScope.InternalClone),ReadOptions.SkipInvalidProperty,int.MaxValue,int.MaxValue);
        var context=new SerializationContext(SerializationScope.InternalClone);
        context.SetInstance(ReadOptions.SkipInvalidProperty);
        var clone=Serializer.Deserialize<T>(reader,context);
        if(clone==null||context.HasErrors)
            throw new System.InvalidOperationException(Tr.T("Replace_ReadFailed"));
        return clone;
    }

    void ValidateMembership()
    {
        // Checks run in this order: the import target, the original still being in that same
        // document, edit permission, then the layer lock. The constructor and Validate both use
        // them.
        ImportTarget.Validate();
        if(!ReferenceEquals(Original.OwnerDocument,ImportTarget.Document)
            ||ImportTarget.Document.IndexOf(Original)<0)
            throw new System.InvalidOperationException(Tr.T("Replace_TargetChanged"));
        if(!UserAccessRuntime.HasPermission(UserPermission.Edit))
            throw new System.InvalidOperationException(Tr.T("Replace_EditPermissionRequired"));
        if(IsTargetLayerLocked(Original))
            throw new System.InvalidOperationException(Tr.T("Replace_TargetLayerLocked"));
    }

    public void Validate()
    {
        ValidateMembership();
        // Catches edits that leave membership unchanged, such as geometry or property changes.
        if(!_OriginalFingerprint.AsSpan().SequenceEqual(Fingerprint(Original)))
            throw new System.InvalidOperationException(Tr.T("Replace_TargetChanged"));
    }

    /// <summary>
    /// Any exception becomes false with error set; false with a null error means the workspace
    /// could not prepare a selection.
    /// </summary>
    public bool TryCommit(ModelImportResult? result,ModelReplaceSize size,out System.Exception? error)
    {
        error=null;
        try
        {
            Validate();
            result?.BodyDefaults?.ValidateOwner(ImportTarget.Document);
            if(result?.Success!=true)
                throw new System.InvalidOperationException(Tr.T("Replace_ReadFailed"));
            var replacement=PrepareReplacement(result.Bodies,size);
            var imported=new ModelImportResult([replacement]);
            var interactive=InteractiveContext.Current;
            // Visual objects and selection are passed on only when the current interactive context
            // shows the import target's workspace.
            var workspace=ReferenceEquals(interactive?.Workspace,ImportTarget.Workspace)
                ?interactive.WorkspaceController:null;
            var selectionHistory=workspace?.Selection.PrepareImportSelection(ImportTarget.Document,imported.Bodies);
            // Runs a second time because preparing the replacement and the selection happens
            // between the two checks; a change made in that span is caught before the commit.
            Validate();
            if(workspace!=null&&selectionHistory==null)return false;
            // Keeps document order, with the replacement in the original's slot.
            var visibleEntities=ImportTarget.Document.Select(entity=>ReferenceEquals(entity,Original)?replacement:entity).ToArray();
            return ModelImportCommitService.TryChange(
                ImportTarget.Document,ImportTarget.Workspace,workspace?.VisualObjects,selectionHistory,
                imported,[Original],visibleEntities,out error);
        }
        catch(System.Exception exception){error=exception;return false;}
    }

    Body PrepareReplacement(System.Collections.Generic.IReadOnlyList<Body> source,ModelReplaceSize size)
    {
        IgnoredSourceControlNodes=0;
        // Rejects integers cast to the enum that match no member.
        if(!System.Enum.IsDefined(typeof(ModelReplaceSize),size))
            throw new System.ArgumentOutOfRangeException(nameof(size));
        if(size==ModelReplaceSize.OriginalRatio&&!HasOriginalRatio)
            throw new System.InvalidOperationException(Tr.T("Replace_RatioUnavailable"));
        var children=new System.Collections.Generic.List<Group2D.ChildEntry>();
        foreach(var body in source)
        {
            // Source bodies must be detached. A null body passes this check and is then rejected
            // by Supports below.
            if(body?.OwnerDocument!=null)
                throw new System.InvalidOperationException(Tr.T("Replace_Source2DOnly"));
            //Input/output ports and delay timers are control nodes, not drawing shapes.
            if(body?.Shape is InputPort or OutputPort or DelayTimer)
            {
                IgnoredSourceControlNodes++;
                continue;
            }
            if(!Supports(body))
                throw new System.InvalidOperationException(Tr.T("Replace_Source2DOnly"));
            // Computed from the source body's own transform, before cloning; non-planar poses
            // throw here.
            var sourceRotation=PlanarSourceRotation(body);
            var shape=CloneForReplacement((Shape2D)body.Shape!);
            // Each top-level body gets fresh memo and path sets. A body whose geometry is all
            // rejected is skipped rather than treated as an error.
            if(!PrepareSourceGeometry(shape,Original.PenNumber,
                Original.ShapeEngraving?.IsOutlineEnabled??true,
                new Dictionary<Shape,bool>(ReferenceEqualityComparer.Instance),
                new HashSet<Shape>(ReferenceEqualityComparer.Instance)))
                continue;
            // The image of the origin is the body's planar translation.
            var offset=new Pnt(0,0,0).Transformed(body.GetTransformation());
            children.Add(new Group2D.ChildEntry
            {
                Shape=shape,
                Name=body.Name,
                PenNumber=Original.PenNumber,
                OffsetX=offset.X,
                OffsetY=offset.Y,
                Z=body.Position.Z,
                Rotation=sourceRotation.Rotation,
                MirrorY=sourceRotation.MirrorY
            });
        }
        // Example: an import that holds only ports and timers leaves nothing to add, so it throws.
        if(children.Count==0)
            throw new System.InvalidOperationException(Tr.T("Replace_NoSourceGeometry"));
        var group=new Group2D{Children=children};
        var originalEngraving=Original.ShapeEngraving;
        if(originalEngraving!=null)
            group.Engraving=CloneForReplacement(originalEngraving);
        var result=Body.CreateForImport(group,Original.Name);
        result.LayerId=Original.LayerId;
        result.PenNumber=Original.PenNumber;

        // The unscaled size is stored on the group so a later replacement of this body can offer
        // OriginalRatio.
        Bounds(group,out _,out _,out var naturalWidth,out var naturalHeight);
        group.CaptureReplacementSourceDimensions(naturalWidth,naturalHeight);
        if(size==ModelReplaceSize.OriginalObject)
        {
            if(naturalWidth<=1e-12||naturalHeight<=1e-12)
                throw new System.InvalidOperationException(Tr.T("Replace_ZeroSize"));
            // Stretches each axis on its own. Example: original 200×100 and natural 50×50 give
            // scales 4 and 2.
            group.SetDetachedReplacementScale(_Width/naturalWidth,_Height/naturalHeight);
        }
        else if(size==ModelReplaceSize.OriginalRatio)
        {
            group.SetDetachedReplacementScale(OriginalScaleX,OriginalScaleY);
        }
        // Measured again because scaling changes both the minimum corner and the size.
        Bounds(group,out var minX,out var minY,out var scaledWidth,out var scaledHeight);
        result.Rotation=Original.Rotation;
        // Example: original minimum 0,0 and size 200×100 give centre 100,50; a scaled group at
        // −10,−5 sized 160×80 has centre 70,35, so the offset is 30,15 before the original's
        // transform is applied.
        var localPosition=new Pnt(_MinX+_Width*0.5-(minX+scaledWidth*0.5),
            _MinY+_Height*0.5-(minY+scaledHeight*0.5),0);
        result.Position=localPosition.Transformed(Original.GetTransformation());
        return result;
    }

    /// <summary>Converts a planar local 2D isometry to replacement Z rotation plus Y mirror.</summary>
    static (double Rotation,bool MirrorY) PlanarSourceRotation(Body body)
    {
        var transform=body.GetTransformation();
        var xAxis=new Vec(1,0,0).Transformed(transform);
        var yAxis=new Vec(0,1,0).Transformed(transform);
        if(!Finite(xAxis.X)||!Finite(xAxis.Y)||!Finite(xAxis.Z)
            ||!Finite(yAxis.X)||!Finite(yAxis.Y)||!Finite(yAxis.Z)
            ||System.Math.Abs(xAxis.Z)>1e-10||System.Math.Abs(yAxis.Z)>1e-10)
            throw new System.InvalidOperationException(Tr.T("Replace_SourceSpatialPoseUnsupported"));
        var rotation=System.Math.Atan2(xAxis.Y,xAxis.X);
        // A negative 2D cross product of the mapped axes means the Y axis is flipped.
        var mirrorY=xAxis.X*yAxis.Y-xAxis.Y*yAxis.X<0;
        var cos=System.Math.Cos(rotation);
        var sin=System.Math.Sin(rotation);
        var mirror=mirrorY?-1:1;
        // Accepts only a pure rotation, optionally mirrored. Example: xAxis (1,0) and yAxis (0,−1)
        // pass as angle 0 with a mirror; xAxis (2,0) fails because of the scale.
        if(System.Math.Abs(xAxis.X-cos)>1e-10||System.Math.Abs(xAxis.Y-sin)>1e-10
            ||System.Math.Abs(yAxis.X+sin*mirror)>1e-10||System.Math.Abs(yAxis.Y-cos*mirror)>1e-10)
            throw new System.InvalidOperationException(Tr.T("Replace_SourceSpatialPoseUnsupported"));
        return(rotation,mirrorY);
    }

    /// <summary>
    /// Returns whether the shape keeps drawable content. The completed set stores each instance's
    /// result, so shared shapes are handled once, and the active set holds the current recursion
    /// path.
    /// </summary>
    bool PrepareSourceGeometry(Shape shape,int pen,bool outline,
        Dictionary<Shape,bool> completed,HashSet<Shape> active)
    {
        if(shape==null)return false;
        if(completed.TryGetValue(shape,out var accepted))return accepted;
        //A reference cycle is rejected.
        if(!active.Add(shape))
            throw new System.InvalidOperationException(Tr.T("Replace_Source2DOnly"));
        // The finally block removes the shape from the path on every exit, so a second reference
        // from a sibling is not taken for a cycle.
        try
        {
        if(shape is InputPort or OutputPort or DelayTimer)
        {
            IgnoredSourceControlNodes++;
            // Stores and returns false, so a repeated reference to the node is not counted again.
            return completed[shape]=false;
        }
        if(shape is IEngravable engravable&&engravable.Engraving!=null)
            engravable.Engraving.ClearReplacementSourceExecution(outline,pen);
        if(shape is Group2D group)
        {
            var keepChildren=new System.Collections.Generic.List<Group2D.ChildEntry>();
            foreach(var child in group.Children)
            {
                // Null children and rejected children are dropped; kept children get the original
                // pen.
                if(child!=null&&PrepareSourceGeometry(child.Shape,pen,outline,completed,active))
                {
                    child.PenNumber=pen;
                    keepChildren.Add(child);
                }
            }
            group.Children=keepChildren;
            if(keepChildren.Count==0)return completed[shape]=false;
        }
        var parent=shape.Predecessor as Shape;
        // A shape whose predecessor chain is rejected is rejected too.
        if(parent!=null&&!PrepareSourceGeometry(parent,pen,outline,completed,active))
            return completed[shape]=false;
        return completed[shape]=true;
        }finally{active.Remove(shape);}
    }

    static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);

    static void Bounds(Shape shape,out double x,out double y,out double width,out double height)
    {
        ModelReplacementGeometry.Bounds(shape,out x,out y,out width,out height);
        // Rejects NaN, infinities and negative sizes from the geometry helper.
        if(!Finite(x)||!Finite(y)||!Finite(width)||!Finite(height)||width<0||height<0)
            throw new System.InvalidOperationException(Tr.T("Replace_InvalidSize"));
    }
}
