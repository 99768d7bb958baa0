/*
 * Orders laser tracks to shorten the travel between them: each track is keyed by the Z of its
 * first point and by a Hilbert index of its weighted XY entry point, four transposed or mirrored
 * index variants are tried, and the order with the lowest summed squared jumps is kept. That order
 * is then refined through serpentine reversal of alternate Z groups, a nearest-first rotation
 * inside each group, per-track direction choice, closed-loop start rebasing and a bounded swap and
 * Or-opt pass. Open tracks may have their point lists reversed with IsReversed toggled, and closed
 * tracks may have their points rotated. The returned list holds the same track objects, with empty
 * tracks last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Laser {
    /// <summary>
    /// Hilbert 路径优化：使用 Hilbert Curve 将二维坐标映射为一维整数索引，
    /// 按该索引对轨迹排序，再进行方向翻转、闭合轨迹循环平移与局部后优化，以减少空行距离。
    /// </summary>
    public static class HilbertPathOptimizer {
        private const Int32 HilbertOrder=16;
        private const Int32 HilbertN=65_536;

        /// <summary>
        /// 使用 Hilbert 曲线对轨迹进行优化。
        /// </summary>
        /// <param name="tracks">待优化的轨迹列表。</param>
        /// <param name="startPnt">机床起始参考点。</param>
        /// <param name="penX">X 轴轴向权重（默认 1.0）。</param>
        /// <param name="penY">Y 轴轴向权重（默认 1.0）。</param>
        /// <param name="penZ">Z 轴轴向权重（默认 1.0）。</param>
        /// <returns>优化后的轨迹列表。</returns>
        public static List<LaserTrack> Optimize(List<LaserTrack> tracks,Pnt startPnt,Double penX=1.0,Double penY=1.0,Double penZ=1.0) {
            // With zero or one track nothing is reordered: the same list comes back, or a new
            // empty list for null.
            if(tracks==null||tracks.Count<=1) return tracks??new List<LaserTrack>();
            Int32 n=tracks.Count;
            Stopwatch sw=Stopwatch.StartNew();

            // ===== 第1步：全局包围盒 =====
            Double minX=Double.MaxValue,maxX=Double.MinValue,minY=Double.MaxValue,maxY=Double.MinValue;
            // Only possible entry points count: the first point of every track and the last point
            // of open tracks with more than one point, weighted by penX and penY so the grid
            // covers the same scaled space the costs use.
            for(Int32 i=0;i<n;i++) {
                LaserTrack t=tracks[i];
                if(t.Points==null||t.Points.Count==0) continue;
                Pnt p0=t.Points[0];
                Double ex=p0.X*penX,ey=p0.Y*penY;
                if(ex<minX)minX=ex; if(ex>maxX)maxX=ex;
                if(ey<minY)minY=ey; if(ey>maxY)maxY=ey;
                if(!t.IsClosed&&t.Points.Count>1) {
                    Pnt px=t.Points[t.Points.Count-1];
                    Double ex2=px.X*penX,ey2=px.Y*penY;
                    if(ex2<minX)minX=ex2; if(ex2>maxX)maxX=ex2;
                    if(ey2<minY)minY=ey2; if(ey2>maxY)maxY=ey2;
                }
            }
            // The 1e-6 keeps the range above zero when all points share a coordinate; the inverse
            // factors spread the range over grid cells 0..65535, so with a width of 100 a point 50
            // past minX lands in cell 32767.
            Double rangeX=maxX-minX+1e-6,rangeY=maxY-minY+1e-6;
            Double invRX=65535.0/rangeX,invRY=65535.0/rangeY;

            // ===== 第2步：对 variant 0 建序列，评估少数候选 variant =====
            (Int32 z,Int64 h,Int32 idx,Boolean rev)[] bestEntries=BuildAndSortEntries(tracks,n,penX,penY,penZ,minX,minY,invRX,invRY,0);
            Double bestCost=EstimateSeqCost(bestEntries,tracks,startPnt,penX,penY,penZ);
            // A later variant replaces the current best only when strictly cheaper, so ties keep
            // the earlier one; squared jumps make one long jump outweigh several short ones.
            for(Int32 v=1;v<=3;v++) {
                var cand=BuildAndSortEntries(tracks,n,penX,penY,penZ,minX,minY,invRX,invRY,v);
                Double cost=EstimateSeqCost(cand,tracks,startPnt,penX,penY,penZ);
                if(cost<bestCost) { bestCost=cost; bestEntries=cand; }
            }
            var entries=bestEntries;

            // ===== 第3步：交替方向扫描 =====
            Int32 ptr=0,pass=0;
            // Entries with equal z are contiguous after the sort; the second, fourth and later
            // even-numbered groups are reversed, so consecutive levels are walked in opposite
            // Hilbert directions.
            while(ptr<n) {
                Int32 z0=entries[ptr].z;
                Int32 end=ptr;
                while(end<n&&entries[end].z==z0) end++;
                if(pass%2==1) Array.Reverse(entries,ptr,end-ptr);
                ptr=end; pass++;
            }

            // ===== 第4步：zlevel 内就近选择轨迹 =====
            Pnt currentPos=startPnt;
            ptr=0;
            while(ptr<n) {
                Int32 z0=entries[ptr].z;
                Int32 end=ptr;
                while(end<n&&entries[end].z==z0) end++;
                // Within a level of two or more entries, the one whose marked start lies nearest,
                // by squared distance, to the previous level's exit is rotated to the front while
                // the cyclic order stays, e.g. a,b,c,d with c nearest becomes c,d,a,b; currentPos
                // is not updated inside the group.
                if(end-ptr>1) {
                    Int32 bestSlice=ptr; Double bestD=Double.MaxValue;
                    // Empty tracks were keyed with z 0, so they sit in the z 0 level and are
                    // skipped here.
                    for(Int32 i=ptr;i<end;i++) {
                        LaserTrack t=tracks[entries[i].idx];
                        if(t.Points==null||t.Points.Count==0) continue;
                        Double d=DistToTrackEntry(currentPos,t,entries[i].rev,penX,penY,penZ);
                        if(d<bestD) { bestD=d; bestSlice=i; }
                    }
                    if(bestSlice!=ptr) RotateEntries(entries,ptr,bestSlice,end);
                }
                // The level's exit is the last entry's end in its marked direction; an empty last
                // entry leaves currentPos unchanged.
                var last=entries[end-1];
                LaserTrack lt=tracks[last.idx];
                if(lt.Points!=null&&lt.Points.Count>0) {
                    if(last.rev&&!lt.IsClosed&&lt.Points.Count>1) currentPos=lt.Points[0];
                    else currentPos=lt.Points[lt.Points.Count-1];
                }
                ptr=end;
            }

            // ===== 第5步：按排序顺序组装轨迹，必要时反转开放轨迹 =====
            // Empty tracks mark nothing and go after all the others, so every later step sees
            // a track with points before each one it reads an entry of.
            List<LaserTrack> result=new List<LaserTrack>(n),empty=new List<LaserTrack>();
            Pnt curPos=startPnt;
            for(Int32 k=0;k<n;k++) {
                var item=entries[k];
                LaserTrack t=tracks[item.idx];
                if(t.Points==null||t.Points.Count==0) { empty.Add(t); continue; }
                // Direction is decided again from the actual position rather than from the rev
                // flag; a reversal changes the caller's own point list, and a tie keeps the stored
                // direction.
                if(!t.IsClosed&&t.Points.Count>1) {
                    Double dSt=DistSq(curPos,t.Points[0],penX,penY,penZ);
                    Double dEnd=DistSq(curPos,t.Points[t.Points.Count-1],penX,penY,penZ);
                    if(dEnd<dSt) { t.Points.Reverse(); t.IsReversed=!t.IsReversed; }
                }
                result.Add(t);
                curPos=t.Points[t.Points.Count-1];
            }
            result.AddRange(empty);

            // ===== 第6步：Entry-Exit Swap（双向交换）=====
            for(Int32 k=0;k<n;k++) {
                LaserTrack t=result[k];
                if(t.Points==null||t.Points.Count<=1||t.IsClosed) continue;
                Pnt sPrev=k==0?startPnt:result[k-1].Points[result[k-1].Points.Count-1];
                Pnt sA=t.Points[0], sB=t.Points[t.Points.Count-1];
                Double dNow=JumpDist(sPrev,sA,penX,penY,penZ);
                Double dRev=JumpDist(sPrev,sB,penX,penY,penZ);
                if(k<n-1) {
                    LaserTrack nt=result[k+1];
                    if(nt.Points!=null&&nt.Points.Count>0) {
                        Pnt nS=nt.Points[0];
                        dNow+=JumpDist(sB,nS,penX,penY,penZ);
                        dRev+=JumpDist(sA,nS,penX,penY,penZ);
                    }
                }
                if(dRev<dNow-1e-9) {
                    t.Points.Reverse(); t.IsReversed=!t.IsReversed;
                }
            }

            // ===== 第7步：Closed-track Rotation（闭合轨迹循环平移）=====
            for(Int32 k=0;k<n;k++) {
                LaserTrack t=result[k];
                if(t.Points==null||t.Points.Count<=2||!t.IsClosed) continue;
                Pnt curP=k==0?startPnt:result[k-1].Points[result[k-1].Points.Count-1];
                Pnt ne=curP;
                Boolean hasNext=false;
                if(k+1<n&&result[k+1].Points!=null&&result[k+1].Points.Count>0) {
                    ne=result[k+1].Points[0]; hasNext=true;
                }
                RebaseClosedTrack(t,curP,hasNext,ne,penX,penY,penZ);
            }

            // ===== 第8步：局部后优化（交换 + Or-opt 插入）=====
            LocalPostOpt(result,startPnt,penX,penY,penZ);

            sw.Stop();
            CalcTotalCost(result,startPnt,penX,penY,penZ);
            return result;
        }

        // ===================== 私有辅助方法 =====================

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Pnt TrackEntry(LaserTrack t) { return t.Points[0]; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Pnt TrackExit(LaserTrack t) { return t.Points[t.Points.Count-1]; }

        /// <summary>
        /// Moves whole tracks without changing their direction, accepting any change that cuts the
        /// summed Euclidean jumps by more than 1e-9. cache[i] holds the jump into track i, from
        /// startPnt for index 0, so each candidate is priced from the few edges it alters. Up to
        /// five rounds of swaps then single-track moves run, ending early after a round with no
        /// gain.
        /// </summary>
        private static void LocalPostOpt(List<LaserTrack> result,Pnt startPnt,Double penX,Double penY,Double penZ) {
            // Only the tracks with points take part; the empty ones sit after them (step 5).
            Int32 n=result.FindLastIndex(t=>t.Points!=null&&t.Points.Count>0)+1;
            // Fewer than three non-empty tracks leave the order as it is.
            if(n<3) return;
            // The constant HilbertOrder, 16, also bounds how far a track may move, or n-1 when
            // fewer tracks exist, keeping each round near n times window tries.
            Int32 window=Math.Min(HilbertOrder,n-1);
            Double[] cache=new Double[n];
            cache[0]=JumpDist(startPnt,TrackEntry(result[0]),penX,penY,penZ);
            for(Int32 i=1;i<n;i++) cache[i]=JumpDist(TrackExit(result[i-1]),TrackEntry(result[i]),penX,penY,penZ);

            for(Int32 rnd=0;rnd<5;rnd++) {
                Boolean improved=false;
                // 两两交换
                for(Int32 i=0;i<n-1;i++) {
                    Int32 iEnd=Math.Min(n-1,i+window);
                    for(Int32 j=i+1;j<=iEnd;j++) {
                        Pnt Pi=i==0?startPnt:TrackExit(result[i-1]);
                        // Adjacent swap: the jumps into i, from i to j and out of j are replaced
                        // by Pi to j, j's exit to i's entry and i's exit to the following track.
                        if(j==i+1) {
                            Double oOld=cache[i]+cache[j];
                            Double oNew=JumpDist(Pi,TrackEntry(result[j]),penX,penY,penZ)+JumpDist(TrackExit(result[j]),TrackEntry(result[i]),penX,penY,penZ);
                            if(j+1<n) { oOld+=cache[j+1]; oNew+=JumpDist(TrackExit(result[i]),TrackEntry(result[j+1]),penX,penY,penZ); }
                            if(oNew<oOld-1e-9) {
                                LaserTrack tmp=result[i]; result[i]=result[j]; result[j]=tmp;
                                cache[i]=JumpDist(Pi,TrackEntry(result[i]),penX,penY,penZ);
                                cache[j]=JumpDist(TrackExit(result[i]),TrackEntry(result[j]),penX,penY,penZ);
                                if(j+1<n) cache[j+1]=JumpDist(TrackExit(result[j]),TrackEntry(result[j+1]),penX,penY,penZ);
                                improved=true;
                            }
                        } else {
                            // Non-adjacent swap: four jumps change, those into and out of both
                            // positions; for j equal to i+2 the middle track is then entered from
                            // j and left into i.
                            Double oOld=cache[i]+cache[i+1]+cache[j]; if(j+1<n) oOld+=cache[j+1];
                            Double oNew=JumpDist(Pi,TrackEntry(result[j]),penX,penY,penZ)
                                +JumpDist(TrackExit(result[j]),TrackEntry(result[i+1]),penX,penY,penZ)
                                +JumpDist(TrackExit(result[j-1]),TrackEntry(result[i]),penX,penY,penZ);
                            if(j+1<n) oNew+=JumpDist(TrackExit(result[i]),TrackEntry(result[j+1]),penX,penY,penZ);
                            if(oNew<oOld-1e-9) {
                                LaserTrack tmp=result[i]; result[i]=result[j]; result[j]=tmp;
                                // Only the jumps at i, i+1, j and j+1 changed, so only those cache
                                // entries are recomputed.
                                cache[i]=JumpDist(Pi,TrackEntry(result[i]),penX,penY,penZ);
                                cache[i+1]=JumpDist(TrackExit(result[i]),TrackEntry(result[i+1]),penX,penY,penZ);
                                cache[j]=JumpDist(TrackExit(result[j-1]),TrackEntry(result[j]),penX,penY,penZ);
                                if(j+1<n) cache[j+1]=JumpDist(TrackExit(result[j]),TrackEntry(result[j+1]),penX,penY,penZ);
                                improved=true;
                            }
                        }
                    }
                }
                // Or-opt 插入
                for(Int32 i=0;i<n;i++) {
                    Pnt p1=i==0?startPnt:TrackExit(result[i-1]);
                    Pnt pS=TrackEntry(result[i]), pE=TrackExit(result[i]);
                    // Taking track i out drops the jumps into and out of it and adds one from p1
                    // straight to the following entry, or nothing when i is last, so saved is
                    // negative when removal shortens the path.
                    Double dOut=cache[i]; if(i+1<n) dOut+=cache[i+1];
                    Double dIn=i+1<n ? JumpDist(p1,TrackEntry(result[i+1]),penX,penY,penZ) : 0;
                    Double saved=dIn-dOut;
                    // j names the track after which i would be placed, -1 meaning right after
                    // startPnt; j equal to i or i-1 would leave it in place, and j never exceeds
                    // n-2, so the last slot is not a target.
                    Int32 jStart=Math.Max(-1,i-window),jEnd=Math.Min(n-2,i+window);
                    for(Int32 j=jStart;j<=jEnd;j++) {
                        if(j==i||j==i-1) continue;
                        Pnt p2=j==-1?startPnt:TrackExit(result[j]);
                        Int32 nx=j+1; if(nx==i) nx++; if(nx>=n) nx=-1;
                        Double added=JumpDist(p2,pS,penX,penY,penZ);
                        Double nOld=0;
                        // Placing i between j and nx adds the jump from p2 into i and from i's
                        // exit into nx, less nx's old incoming jump held in cache.
                        if(nx!=-1&&nx<n) { nOld=cache[nx]; added+=JumpDist(pE,TrackEntry(result[nx]),penX,penY,penZ)-nOld; }
                        Double delta=saved+added;
                        if(delta<-1e-9) {
                            LaserTrack mov=result[i]; result.RemoveAt(i);
                            // RemoveAt shifts later tracks down by one, so an earlier j inserts at
                            // j+1 and a later one at j, both directly after track j; e.g. i 2, j 5
                            // inserts at 5.
                            Int32 insAt=j<i ? j+1 : j;
                            result.Insert(insAt,mov);
                            // Every position between the old and new place now holds a different
                            // track, so that span plus one on each side is recomputed, kept within
                            // 0..n-1.
                            Int32 rMin=Math.Max(0,Math.Min(i,insAt)-1);
                            Int32 rMax=Math.Min(n-1,Math.Max(i,insAt)+1);
                            for(Int32 k=rMin;k<=rMax;k++) {
                                if(k==0) cache[0]=JumpDist(startPnt,TrackEntry(result[0]),penX,penY,penZ);
                                else if(k<n) cache[k]=JumpDist(TrackExit(result[k-1]),TrackEntry(result[k]),penX,penY,penZ);
                            }
                            improved=true;
                            // The scan goes on with the next i against the changed list.
                            break;
                        }
                    }
                }
                if(!improved) break;
            }
        }

        // ---------- 排序条目构建 ----------

        private static (Int32 z,Int64 h,Int32 idx,Boolean rev)[] BuildAndSortEntries(
                List<LaserTrack> tracks,Int32 n,Double penX,Double penY,Double penZ,
                Double minX,Double minY,Double invRX,Double invRY,Int32 variant) {
            (Int32 z,Int64 h,Int32 idx,Boolean rev)[] entries=new (Int32,Int64,Int32,Boolean)[n];
            // Each entry keys track i by its Z level and the Hilbert index of the end it would be
            // entered from: open tracks with more than one point take whichever end has the
            // smaller index, setting rev when that is the last point; other tracks use the first
            // point, and empty ones get (0,0).
            for(Int32 i=0;i<n;i++) {
                LaserTrack t=tracks[i];
                if(t.Points==null||t.Points.Count==0) { entries[i]=(0,0L,i,false); continue; }
                Pnt s=t.Points[0];
                // Weighted Z is rounded to thousandths, so starts within about 0.0005 share a
                // level, e.g. 4.9998 and 5.0 both give 5000.
                Int32 zVal=(Int32)Math.Round(s.Z*penZ*1000);
                Int64 hS=XyToHilbertVariant(s.X*penX,s.Y*penY,minX,minY,invRX,invRY,variant);
                if(!t.IsClosed&&t.Points.Count>1) {
                    Pnt e=t.Points[t.Points.Count-1];
                    Int64 hE=XyToHilbertVariant(e.X*penX,e.Y*penY,minX,minY,invRX,invRY,variant);
                    if(hE<hS) entries[i]=(zVal,hE,i,true); else entries[i]=(zVal,hS,i,false);
                } else {
                    entries[i]=(zVal,hS,i,false);
                }
            }
            // Higher levels come first, then ascending Hilbert index; Array.Sort is not stable, so
            // entries equal in both keys keep no fixed order.
            Array.Sort(entries,(a,b)=> a.z==b.z ? a.h.CompareTo(b.h) : b.z.CompareTo(a.z));
            return entries;
        }

        private static Double EstimateSeqCost((Int32 z,Int64 h,Int32 idx,Boolean rev)[] entries,List<LaserTrack> tracks,
                Pnt startPnt,Double penX,Double penY,Double penZ) {
            // Walks the order from startPnt with rev applied, summing squared weighted jumps and
            // skipping empty tracks; it only ranks variants against each other.
            Double c=0; Pnt cur=startPnt;
            for(Int32 k=0;k<entries.Length;k++) {
                LaserTrack t=tracks[entries[k].idx];
                if(t.Points==null||t.Points.Count==0) continue;
                Pnt jpStart;
                if(entries[k].rev&&!t.IsClosed&&t.Points.Count>1) jpStart=t.Points[t.Points.Count-1];
                else jpStart=t.Points[0];
                c+=DistSq(cur,jpStart,penX,penY,penZ);
                if(entries[k].rev&&!t.IsClosed&&t.Points.Count>1) cur=t.Points[0];
                else cur=t.Points[t.Points.Count-1];
            }
            return c;
        }

        // ---------- Hilbert 核心 ----------

        /// <summary>将二维坐标映射到 Hilbert 一维索引 (variant 0-3)。</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Int64 XyToHilbertVariant(Double wx,Double wy,Double minX,Double minY,Double invRX,Double invRY,Int32 variant) {
            // Weighted coordinates become grid cells and are clamped to 0..65535 so any value
            // outside the box still lands on the grid; variant 1 transposes, 2 mirrors X and 3
            // mirrors Y, laying the same curve in another orientation.
            Int32 x=(Int32)((wx-minX)*invRX), y=(Int32)((wy-minY)*invRY);
            if(x<0) x=0;   if(x>=HilbertN) x=65535;
            if(y<0) y=0;   if(y>=HilbertN) y=65535;
            switch(variant) {
                case 1: { Int32 t=x; x=y; y=t; break; }
                case 2: x=65535-x; break;
                case 3: y=65535-y; break;
            }
            return Xy2D(x,y);
        }

        private static Double DistToTrackEntry(Pnt from,LaserTrack t,Boolean reversed,Double px,Double py,Double pz) {
            if(t.Points==null||t.Points.Count==0) return Double.MaxValue;
            Pnt tgt;
            if(reversed&&!t.IsClosed&&t.Points.Count>1) tgt=t.Points[t.Points.Count-1];
            else tgt=t.Points[0];
            return DistSq(from,tgt,px,py,pz);
        }

        // ---------- 数组区间旋转 ----------

        private static void RotateEntries<T>(T[] arr,Int32 start,Int32 pivot,Int32 end) {
            // Rotates [start,end) so the element at pivot comes first, by three in-place
            // reversals; a,b,c,d with pivot at c goes b,a,c,d then b,a,d,c then c,d,a,b.
            Reverse(arr,start,pivot-1);
            Reverse(arr,pivot,end-1);
            Reverse(arr,start,end-1);
        }

        private static void Reverse<T>(T[] arr,Int32 lo,Int32 hi) {
            // hi is inclusive, and lo at or past hi does nothing, so an empty part is harmless.
            while(lo<hi) { T tmp=arr[lo]; arr[lo]=arr[hi]; arr[hi]=tmp; lo++; hi--; }
        }

        private static void RebaseClosedTrack(LaserTrack track,Pnt currentPos,Boolean hasNext,Pnt nextEntry,Double px,Double py,Double pz) {
            // A closing point equal to the first within 1e-6, unweighted, is left out of the ring
            // and rewritten after rotation; without one all m points rotate. A ring of fewer than
            // two points stays as it is.
            Int32 m=track.Points.Count;
            Boolean closeDup=m>=2&&DistSq(track.Points[0],track.Points[m-1],1,1,1)<1e-12;
            Int32 ring=closeDup?m-1:m;
            if(ring<2) return;

            Int32 bestStart=0;
            Double bestScore=RebaseScore(track.Points,ring,0,currentPos,hasNext,nextEntry,px,py,pz);
            // Rings over 500 points are scanned coarsely, about 100 starts (ring 1200 gives step
            // 12), then every start within one step of the best is scored; strict < keeps the
            // earliest of equal scores.
            Int32 step=ring>500 ? Math.Max(1,ring/100) : 1;
            for(Int32 start=step;start<ring;start+=step) {
                Double score=RebaseScore(track.Points,ring,start,currentPos,hasNext,nextEntry,px,py,pz);
                if(score<bestScore) { bestScore=score; bestStart=start; }
            }
            if(step>1) {
                Int32 from=Math.Max(0,bestStart-step),to=Math.Min(ring-1,bestStart+step);
                for(Int32 start=from;start<=to;start++) {
                    Double score=RebaseScore(track.Points,ring,start,currentPos,hasNext,nextEntry,px,py,pz);
                    if(score<bestScore) { bestScore=score; bestStart=start; }
                }
            }
            if(bestStart==0) return;

            // 闭合重排：ABCDA → reverse(A) reverse(rest) reverse(all) 使起点从 A 移到 B
            track.Points.Reverse(0,bestStart);
            track.Points.Reverse(bestStart,ring-bestStart);
            track.Points.Reverse(0,ring);
            // 如果原来是闭合轨迹（有重复闭合点），把新起点复制到末尾
            if(closeDup&&ring<track.Points.Count) track.Points[ring]=track.Points[0];
        }

        /// <summary>
        /// Scores a start as the squared weighted jump from prev into pts[start]; e.g. ring 4 with
        /// no repeated point and start 0 exits at pts[3].
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Double RebaseScore(List<Pnt> pts,Int32 ring,Int32 start,Pnt prev,Boolean hasNext,Pnt next,Double px,Double py,Double pz) {
            Pnt s=pts[start];
            Double score=DistSq(prev,s,px,py,pz);
            // Also counts the jump from the exit to the next entry: start itself when the ring
            // repeats its first point (ring is then shorter than pts), else the point before it.
            if(hasNext) { Pnt pe=pts[ring<pts.Count?start:(start+ring-1)%ring]; score+=DistSq(pe,next,px,py,pz); }
            return score;
        }

        /// <summary>将二维坐标映射到 Hilbert 一维索引 (variant 0)。</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Int64 XyToHilbert(Double wx,Double wy,Double minX,Double minY,Double invRX,Double invRY) {
            Int32 x=(Int32)((wx-minX)*invRX), y=(Int32)((wy-minY)*invRY);
            if(x<0) x=0;   if(x>=HilbertN) x=65535;
            if(y<0) y=0;   if(y>=HilbertN) y=65535;
            return Xy2D(x,y);
        }

        /// <summary>Hilbert 坐标变换 xy2d。</summary>
        private static Int64 Xy2D(Int32 x,Int32 y) {
            // Walks 16 bit levels from the top; each adds s*s times a quadrant digit from
            // (3*rx)^ry, 0 for (0,0), 1 for (0,1), 2 for (1,1) and 3 for (1,0), so the total can
            // reach 4^16-1, beyond Int32.
            Int64 d=0;
            for(Int32 s=32768;s>0;s>>=1){
                Int32 rx=(x&s)>0?1:0,ry=(y&s)>0?1:0;
                d+=(Int64)s*(Int64)s*((3*rx)^ry);
                // In the lower quadrants the remaining coordinates are reflected when rx is 1 and
                // then transposed before the next level is read.
                if(ry==0){
                    if(rx==1){ x=s-1-x;y=s-1-y; }
                    Int32 t=x;x=y;y=t;
                }
            }
            return d;
        }

        /// <summary>加权欧氏距离平方。</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Double DistSq(Pnt a,Pnt b,Double px,Double py,Double pz) {
            // Each axis difference is scaled by its weight before squaring, so a weight of 2 makes
            // a unit move on that axis count as 4.
            Double dx=(a.X-b.X)*px,dy=(a.Y-b.Y)*py,dz=(a.Z-b.Z)*pz;
            return dx*dx+dy*dy+dz*dz;
        }

        /// <summary>加权欧氏距离。</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Double JumpDist(Pnt a,Pnt b,Double px,Double py,Double pz) {
            return Math.Sqrt(DistSq(a,b,px,py,pz));
        }

        /// <summary>计算轨迹组的总空行距离。</summary>
        private static Double CalcTotalCost(List<LaserTrack> result,Pnt startPnt,Double px,Double py,Double pz) {
            // Sums Euclidean jumps from startPnt into each non-empty track's first point and
            // onward from its last, in the stored direction.
            Double cost=0;
            Pnt cur=startPnt;
            for(Int32 i=0;i<result.Count;i++) {
                LaserTrack t=result[i];
                if(t.Points==null||t.Points.Count==0) continue;
                cost+=JumpDist(cur,t.Points[0],px,py,pz);
                cur=t.Points[t.Points.Count-1];
            }
            return cost;
        }
    }
}
