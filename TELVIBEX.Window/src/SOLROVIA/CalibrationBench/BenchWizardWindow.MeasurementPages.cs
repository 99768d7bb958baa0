/*
 * Builds the measurement and edge-bow pages of the calibration wizard, plus the photo input used
 * by the phone-grid method. MeasurementPage picks one of three layouts from Session.Method,
 * Session.MeasurementMarked and Session.Candidate. Typed cross lengths go straight into
 * Session.Compute. On the phone path the operator loads a photo, clicks four corners and runs
 * detection, and the detected rows are what reach Session.Compute. EdgeBowPage keeps one pick per
 * edge group in _bowPicks and _bowUnclear and passes them to Session.ConfirmBowRound. Any edit to
 * lengths, corners or reference sizes drops calculated results and _lastExport, so a stale
 * correction is never kept alongside changed inputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Resources.Localization;

namespace SOLROVIA.CalibrationBench
{
    internal sealed partial class BenchWizardWindow : Window
    {
        private void MeasurementPage()
        {
            // Both the layout and the compute path depend on this flag: the phone method passes
            // detected rows to Compute, and the cross methods pass typed lengths.
            var phone = Session.Method == BenchMethod.PhoneGrid;
            // Phone path once the grid has been marked: photo input, corner clicks, detection,
            // then compute.
            if (phone && Session.MeasurementMarked)
            {
                TitleAndHint("拍照，点方框的四个角", "手机正对着拍，让点阵和方框都在照片里。在照片上按 左上→右上→右下→左下 点方框的四个角，填方框的实际长宽。");
                BuildPhotoInput(_photo, LoadPhoto, DetectPhoto, "识别点阵", () => _photoRows != null);
                _page.Children.Add(Row(ActionButton("计算校正", () =>
                {
                    // LoadPhoto passes Session.PhotoStamp to Load. A mismatch here means the
                    // loaded photo does not belong to the current stamp, so computing with those
                    // rows is refused.
                    if (_photoRows == null || _photo.MarkRevision != Session.PhotoStamp)
                    {
                        throw new InvalidOperationException("先识别这次的照片。");
                    }
                    // No typed lengths on this path; the detected rows carry the measurement.
                    Session.Compute(Array.Empty<double>(), _photoRows);
                    _message.Text = OperatorErrorText.ForDisplay(Session.ResultSummary);
                    Render();
                }, _photoRows != null)));
                _page.Children.Add(Advanced("要重新打点阵？", TrialParameters(), TrialButtons(BenchPattern.Measure, "重新打点阵")));
                AddMeasurementStatus();
                return;
            }
            // Cross methods with a correction already calculated switch to the verification
            // layout.
            if (!phone && Session.Candidate != null)
            {
                // The first cross was printed without a correction, so reprinting it shows
                // nothing about the correction; the check cross is printed through the new one.
                TitleAndHint("补中间刻度，用新校正验一遍", "校正已算好。先在刚才那张十字上量中间刻度，再用新校正打一个十字量长度，准了再往下。刚才那张十字是不带校正打的，重打它看不出校正有没有用。");
                AxisTicksBlock("比例法：量中间刻度（强烈建议）");
                CrossCheckBlock($"用新校正打十字（{Session.CheckCrossLengthMm:G6} mm），量横竖长度", true);
                _page.Children.Add(Advanced("填错了 / 要重新量十字线",
                    MeasurementInputs(),
                    Text("重新打十字线会清掉刚算好的校正，要重新量、重新算。", 13, Warn),
                    TrialButtons(BenchPattern.Measure, "重新打十字线")));
                AddMeasurementStatus();
                return;
            }
            // First visit for either method: print the pattern, then (cross methods only) type the
            // lengths.
            TitleAndHint(phone ? "打点阵" : "打整幅十字，量长度",
                phone ? $"在材料上打 {Session.Geometry.GridSize}×{Session.Geometry.GridSize} 个点。旁边放好已知长宽的方框，和点阵同一平面。打完拍照。"
                : $"打一横一竖两条 {Session.Geometry.MeasurementLength:G6} mm 的线，用钢尺量两端刻痕中心之间的长度。线上 1/3、2/3 处的刻度算完后再量。");
            if (!phone)
            {
                _page.Children.Add(Text(DigitsHint, 13, Warn));
            }
            _page.Children.Add(TwoColumns(Diagram(BenchPattern.Measure), Stack(
                TrialParameters(),
                TrialButtons(BenchPattern.Measure, phone ? "打点阵" : "打十字线"))));
            if (!phone)
            {
                _page.Children.Add(MeasurementInputs());
            }
            AddMeasurementStatus();
        }

        /// <summary>
        /// Field keys here must match the keys read back in the compute handler below. Every field
        /// reports edits to MeasurementEdited, which drops any previous result.
        /// </summary>
        private FrameworkElement MeasurementInputs()
        {
            var crossRow = Row(
                Field("横线长（mm）", "x", MeasurementEdited, enabled: true, width: 110),
                Field("竖线长（mm）", "y", MeasurementEdited, enabled: true, width: 110));
            // FourLengths replaces the two-field row with four center-to-end distances.
            if (Session.Method == BenchMethod.FourLengths)
            {
                crossRow = Row(
                    Field("中心→1 右（mm）", "x", MeasurementEdited, enabled: true, width: 110),
                    Field("中心→2 上（mm）", "y", MeasurementEdited, enabled: true, width: 110),
                    Field("中心→3 左（mm）", "left", MeasurementEdited, enabled: true, width: 110),
                    Field("中心→4 下（mm）", "down", MeasurementEdited, enabled: true, width: 110));
            }
            return Stack(
                crossRow,
                ActionButton("计算校正", () =>
                {
                    // Values are passed in key order x, y, left, down. For two-length methods only
                    // x, y are sent, so Compute receives an array of 4 or 2 numbers.
                    Session.Compute((Session.Method == BenchMethod.FourLengths
                        ? new[] { "x", "y", "left", "down" }
                        : new[] { "x", "y" }).Select(Number).ToArray());
                    _message.Text = OperatorErrorText.ForDisplay(Session.ResultSummary);
                    Render();
                }, Session.MeasurementMarked));
        }

        // ---- The bow: a set of lines, the straightest one wins, the wizard decides again -

        private void EdgeBowPage()
        {
            // The hint range is nine bow steps on each side, e.g. a DefaultBowStep of 0.1 shows
            // −0.9 to +0.9 mm.
            TitleAndHint("修边角：打长线，选最直的",
                $"四条边各打 7 条长线，弯的量从 −{9 * Session.DefaultBowStep:G3} 到 +{9 * Session.DefaultBowStep:G3} mm，线头刻着编号。拿钢直尺靠上去，点最直的那条，下一轮自动围绕它细分。");
            // With no BowSteps yet, nothing has been printed, so the button prints all lines.
            // Otherwise it reprints only the edges checked in BowMask.
            var drawn = Session.BowSteps == null;
            // A sweep waits for picks while LastBowValues exists; pick buttons depend on it.
            var sweepRun = Session.LastBowValues != null;
            var diagram = Diagram(BenchPattern.Bow);
            diagram.MaxHeight = 200;
            _page.Children.Add(TwoColumns(diagram, Stack(
                TrialParameters(),
                TrialButtons(BenchPattern.Bow, drawn ? "打全部长线" : "重打勾选的边"))));
            _page.Children.Add(Text(sweepRun ? "哪条最直？" : drawn ? "打完后在这里选。" : "勾选要重打的边，打完后在这里选。", 15));
            for (var i = 0; i < 4; i++)
            {
                // Loop variables are copied because C# for-loop variables are shared across
                // iterations. Closures capturing i or id directly would all see the final value.
                var group = i;
                var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
                // Only groups that received values in the last round can be picked or marked
                // unclear.
                var fits = sweepRun && Session.LastBowValues[i] != null;
                row.Children.Add(new TextBlock
                {
                    Text = $"{i + 1} {BenchSession.BowGroupNames[i]}",
                    MinWidth = 96,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 14,
                });
                for (var id = 0; id < 7; id++)
                {
                    var line = id;
                    var button = ActionButton("" + (id + 1), () =>
                    {
                        // A pick and the unclear flag exclude each other; choosing a line clears
                        // unclear.
                        _bowPicks[group] = line;
                        _bowUnclear[group] = false;
                        Render();
                    }, fits);
                    button.MinWidth = 50;
                    button.MinHeight = 28;
                    button.Padding = new Thickness(8, 1, 8, 1);
                    button.Margin = new Thickness(0, 0, 6, 0);
                    // The currently chosen line is drawn in the accent colour.
                    if (_bowPicks[i] == id && !_bowUnclear[i])
                    {
                        button.Background = Accent;
                        button.Foreground = Brushes.White;
                        button.BorderBrush = Accent;
                    }
                    row.Children.Add(button);
                    _focusButtons.Add(button);
                }
                var unclear = new CheckBox
                {
                    Content = "看不清",
                    IsChecked = _bowUnclear[i],
                    IsEnabled = fits,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 10, 0),
                };
                unclear.Checked += (_, _) =>
                {
                    _bowUnclear[group] = true;
                    // Marking a group unclear withdraws any pick, so -1 again means "no line".
                    _bowPicks[group] = -1;
                    Render();
                };
                unclear.Unchecked += (_, _) => { _bowUnclear[group] = false; Render(); };
                row.Children.Add(unclear);
                // Sign format renders 0.25 as "+0.25", -0.1 as "-0.1" and 0 as "0". With nothing
                // recorded, "待重打" appears only if a round exists and this edge is masked.
                var bow = Session.BowRecorded?[i];
                var status = bow != null ? $"已记 {bow.Value:+0.##;-0.##;0} mm"
                    : Session.BowSteps != null && Session.BowMask?[i] == true ? "待重打" : "";
                row.Children.Add(new TextBlock
                {
                    Text = status,
                    MinWidth = 90,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Muted,
                });
                // Reprint checkboxes appear only once a mask exists. They are locked while a sweep
                // is waiting for picks.
                if (Session.BowMask != null)
                {
                    var mask = new CheckBox
                    {
                        Content = "下一轮重打",
                        IsChecked = Session.BowMask[i],
                        VerticalAlignment = VerticalAlignment.Center,
                        IsEnabled = !sweepRun,
                    };
                    mask.Checked += (_, _) => Safe(() => Session.SetBowMask(group, true), "EdgeBowPage");
                    mask.Unchecked += (_, _) => Safe(() => Session.SetBowMask(group, false), "EdgeBowPage");
                    row.Children.Add(mask);
                }
                _page.Children.Add(row);
            }
            var everyPicked = sweepRun && Enumerable.Range(0, 4).All(g => Session.LastBowValues[g] == null
                || _bowPicks[g] >= 0 || _bowUnclear[g]);
            _page.Children.Add(Row(
                PrimaryButtonSync("记录本轮", () =>
                {
                    RecordBowPicks();
                    Render();
                }, everyPicked),
                ActionButton("这步跳过", () => { Flow.SkipBow(); Render(); }, Session.Candidate != null)));
            if (Session.HasBow)
            {
                _page.Children.Add(Text(Session.BowText() + "，已算进校正。下一步用新校正打复测图：四条边各多打一条直线，拿钢直尺靠上去看直不直。", 15, Good));
            }
            // The advanced block keeps the direct numbers, prefilled from the recorded bows,
            // and a way to print one value by hand.
            if (Session.HasBow && _draft["bowTop"].Length == 0)
            {
                string[] direct = { "bowTop", "bowRight", "bowBottom", "bowLeft" };
                for (var g = 0; g < 4; g++)
                {
                    // Invariant culture keeps a dot decimal separator; 1.5 becomes "1.5" and 2
                    // becomes "2".
                    _draft[direct[g]] = Session.BowRecorded[g]!.Value.ToString("0.##", CultureInfo.InvariantCulture);
                }
            }
            var edgePick = new ComboBox
            {
                ItemsSource = BenchSession.BowGroupNames,
                SelectedIndex = _bowSingleEdge,
                MinWidth = 90,
                MinHeight = 30,
                Margin = new Thickness(0, 0, 8, 0),
            };
            // A cleared selection reports -1; clamping keeps _bowSingleEdge a valid index.
            edgePick.SelectionChanged += (_, _) => _bowSingleEdge = Math.Max(0, edgePick.SelectedIndex);
            _pageControls.Add(edgePick);
            _page.Children.Add(Advanced("高级：直接填弯曲量 / 单独打一条",
                Text("长线两端相对中间的弯曲量，单位 mm。正 = 两头向内（桶形），负 = 两头向外（枕形）。", 13, Muted),
                Row(Field("顶边弯曲（mm）", "bowTop"), Field("右边弯曲（mm）", "bowRight")),
                Row(Field("底边弯曲（mm）", "bowBottom"), Field("左边弯曲（mm）", "bowLeft"),
                    ActionButton("用这四个值", () =>
                    {
                        // Bottom and left fall back to the top and right values when Optional
                        // gives null for those fields.
                        Session.SetBow(Number("bowTop"), Number("bowRight"), Optional("bowBottom") ?? Number("bowTop"), Optional("bowLeft") ?? Number("bowRight"));
                        _message.Text = OperatorErrorText.ForDisplay(Session.ResultSummary);
                        Render();
                    })),
                Text("底边、左边不填就按顶边、右边的值。", 13, Muted),
                Text("只想看某一个值打出来直不直：选边，用上面对应的那格数值，单独打一条。", 13, Muted),
                Row(edgePick,
                    AsyncButton("只打这一条", async () =>
                    {
                        // The key array follows the same top, right, bottom, left order as the
                        // ComboBox index, so the chosen edge reads its own field.
                        Session.SetBowSingle(_bowSingleEdge, Number(new[] { "bowTop", "bowRight", "bowBottom", "bowLeft" }[_bowSingleEdge]));
                        await Trial(BenchPattern.Bow, false);
                    }, Device.HasBoard && SupportedLaserSelection),
                    ActionButton("回到 7 条", () => { Session.ClearBowSingle(); Render(); }, Session.BowSingleGroup != null))));
            // While a single group is set, the page warns that printing is in single-line mode.
            if (Session.BowSingleGroup is { } single)
            {
                _page.Children.Add(Text($"现在是单条模式：{BenchSession.BowGroupNames[single]}，弯曲量 {Session.BowSingleBend:+0.##;-0.##;0} mm。要回到 7 条一组请点「回到 7 条」。", 14, Warn));
            }
        }

        /// <summary>
        /// Commits the current picks as one round and resets the local selection for the next
        /// round.
        /// </summary>
        private void RecordBowPicks()
        {
            // -1 becomes null so the session sees "no pick" rather than an index.
            var picks = _bowPicks.Select(p => (int?)(p < 0 ? null : p)).ToArray();
            // The unclear array is cloned because the loop below resets _bowUnclear. Passing the
            // same array would let that reset reach whatever the session holds.
            Session.ConfirmBowRound(picks, (bool[])_bowUnclear.Clone());
            _message.Text = OperatorErrorText.ForDisplay(Session.ResultSummary);
            for (var i = 0; i < 4; i++)
            {
                _bowPicks[i] = -1;
                _bowUnclear[i] = false;
            }
        }

        /// <summary>
        /// Creates a fresh, empty result note for this build of the page and stores it in
        /// _resultNote.
        /// </summary>
        private void AddMeasurementStatus()
        {
            _resultNote = Text("", 14, Muted);
            _page.Children.Add(_resultNote);
        }

        /// <summary>
        /// Any edit to a measurement field drops the calculated correction and the last export.
        /// </summary>
        private void MeasurementEdited()
        {
            Session.InvalidateCalculated();
            _lastExport = null;
        }

        /// <summary>
        /// Shared by the main photo and the check photo. Reference comparison with _photo decides
        /// whether a reset clears the correction or only the check result.
        /// </summary>
        private void BuildPhotoInput(PhoneMeasurement photo, Action load, Action detect, string detectCaption, Func<bool> detected)
        {
            _page.Children.Add(Row(
                PrimaryButtonSync("导入照片", load),
                ActionButton("重新点四个角", () =>
                {
                    photo.Corners.Clear();
                    // Resetting the main photo invalidates the correction. The check photo only drops the check result.
                    if (photo == _photo) { InvalidatePhoto(); } else { _checkRows = null; Session.ClearFieldCheck(); UpdateNavigation(); }
                    DrawPhoto(photo, detected());
                }, photo.Bitmap != null),
                ActionButton(detectCaption, detect, photo.Bitmap is { } && photo.Corners.Count == 4)));
            // The 520×350 size is repeated in PhotoClicked and DrawPhoto for scaling and offsets;
            // all three must change together.
            _photoCanvas = new Canvas { Width = 520, Height = 350, Background = Brushes.White, ClipToBounds = true };
            // The detected delegate is passed on so redraws know whether to show detected points.
            _photoCanvas.MouseLeftButtonDown += (_, e) => PhotoClicked(photo, e, detected);
            if (photo.Bitmap == null)
            {
                var waiting = Text("先导入这次拍的照片", 18, Muted);
                Canvas.SetLeft(waiting, 170);
                Canvas.SetTop(waiting, 150);
                _photoCanvas.Children.Add(waiting);
            }
            // These fields always call InvalidatePhoto, which clears both main and check rows,
            // even when this input serves the check photo.
            var side = Stack(
                Field("方框实际宽（mm）", "refWidth", InvalidatePhoto, enabled: true, width: 110),
                Field("方框实际高（mm）", "refHeight", InvalidatePhoto, enabled: true, width: 110),
                Advanced("点认不出来时",
                    Field("黑点阈值", "threshold", InvalidatePhoto, enabled: true, width: 110),
                    Text("光线不匀时调这个数：点没认出来就调大，把别的东西认成点就调小。", 13, Muted)));
            // The Viewbox scales the canvas as a whole. GetPosition on the canvas still returns
            // canvas coordinates, so the click mapping needs no extra transform.
            _page.Children.Add(TwoColumns(new Viewbox { Child = _photoCanvas, Stretch = Stretch.Uniform, MaxHeight = 350 }, side));
            _photoStatus = Text("", 14, Muted);
            _page.Children.Add(_photoStatus);
            DrawPhoto(photo, detected());
        }

        private Button PrimaryButtonSync(string caption, Action action, bool enabled = true)
        {
            var button = ActionButton(caption, action, enabled);
            button.Background = Accent;
            button.Foreground = Brushes.White;
            button.BorderBrush = Accent;
            return button;
        }

        private void InvalidatePhoto()
        {
            _photoRows = null;
            _checkRows = null;
            Session.InvalidateCalculated();
            Session.ClearFieldCheck();
            _lastExport = null;
            UpdateNavigation();
        }

        private void LoadPhoto()
        {
            // A photo only makes sense after the grid has been printed.
            if (!Session.MeasurementMarked)
            {
                throw new InvalidOperationException("先打点阵。");
            }
            var file = PickPhoto();
            // A cancelled dialog leaves the photo and all results untouched.
            if (file == null)
            {
                return;
            }
            // The current PhotoStamp is stored with the photo; the compute button compares it
            // later.
            _photo.Load(file, Session.PhotoStamp);
            InvalidatePhoto();
            Render();
        }

        private void LoadCheckPhoto()
        {
            if (!Session.CandidateMarked)
            {
                throw new InvalidOperationException("先用新校正打检查图。");
            }
            var file = PickPhoto();
            if (file == null)
            {
                return;
            }
            _checkPhoto.Load(file, Session.CheckPhotoStamp);
            // A new check photo drops only the check result; the correction stays.
            _checkRows = null;
            Session.ClearFieldCheck();
            Render();
        }

        private string PickPhoto()
        {
            var dialog = new OpenFileDialog { Filter = "照片|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff" };
            // ShowDialog returns bool?; only an explicit true counts as a chosen file.
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }

        private void PhotoClicked(PhoneMeasurement photo, MouseButtonEventArgs e, Func<bool> detected)
        {
            Safe(() =>
            {
                // Clicks are ignored until a photo exists and after the fourth corner; "重新点四个角"
                // clears them.
                if (photo.Bitmap == null || photo.Corners.Count == 4)
                {
                    return;
                }
                // Same fit as DrawPhoto. A 4000×3000 photo gives scale min(0.13, 0.1167) = 0.1167,
                // shown at 466.7×350 with ox 26.7, oy 0. A click at (100, 50) maps to pixel
                // (628.6, 428.6).
                var scale = Math.Min(520.0 / photo.Bitmap.PixelWidth, 350.0 / photo.Bitmap.PixelHeight);
                var ox = (520 - photo.Bitmap.PixelWidth * scale) / 2;
                var oy = (350 - photo.Bitmap.PixelHeight * scale) / 2;
                var position = e.GetPosition(_photoCanvas);
                position = new Point((position.X - ox) / scale, (position.Y - oy) / scale);
                // Clicks in the letterbox margins fall outside the bitmap and are dropped.
                if (position.X < 0 || position.Y < 0 || position.X >= photo.Bitmap.PixelWidth || position.Y >= photo.Bitmap.PixelHeight)
                {
                    return;
                }
                photo.Corners.Add(position);
                if (photo == _photo)
                {
                    // Each new corner drops detection results, since they depend on the corner
                    // set.
                    InvalidatePhoto();
                }
                else
                {
                    _checkRows = null;
                    Session.ClearFieldCheck();
                }
                // The fourth corner needs a full Render so the detect button becomes enabled;
                // earlier corners just redraw.
                if (photo.Corners.Count == 4)
                {
                    Render();
                    return;
                }
                DrawPhoto(photo, detected());
            }, nameof(PhotoClicked));
        }

        private void DetectPhoto()
        {
            // The threshold is truncated by the cast, e.g. 120.7 becomes 120.
            _photoRows = _photo.Detect(Session, Number("refWidth"), Number("refHeight"), (int)Number("threshold"));
            // The evidence records the source hash, the measurement receipt, reference sizes,
            // clicked corners in bitmap pixels and the bitmap size, all matching this detection.
            Session.PhoneEvidence = (_photo.SourceHash, Session.MeasurementReceipt, Number("refWidth"), Number("refHeight"),
                _photo.Corners.Select(p => (p.X, p.Y)).ToArray(), true,
                (_photo.Bitmap.PixelWidth, _photo.Bitmap.PixelHeight));
            Render();
        }

        private void DetectCheckPhoto()
        {
            // The check photo reuses the same reference-size and threshold fields as the main
            // photo.
            _checkRows = _checkPhoto.DetectCheck(Session, Number("refWidth"), Number("refHeight"), (int)Number("threshold"));
            Session.CheckPhotoEvidence = (_checkPhoto.SourceHash, Session.CheckReceipt, Number("refWidth"), Number("refHeight"),
                _checkPhoto.Corners.Select(p => (p.X, p.Y)).ToArray(), true);
            Render();
        }

        /// <summary>
        /// Redraws the canvas from scratch. With no canvas or bitmap it only clears the status
        /// text.
        /// </summary>
        private void DrawPhoto(PhoneMeasurement photo, bool detected)
        {
            if (_photoCanvas == null || photo.Bitmap == null)
            {
                if (_photoStatus != null)
                {
                    _photoStatus.Text = "";
                }
                return;
            }
            _photoCanvas.Children.Clear();
            var scale = Math.Min(520.0 / photo.Bitmap.PixelWidth, 350.0 / photo.Bitmap.PixelHeight);
            var ox = (520 - photo.Bitmap.PixelWidth * scale) / 2;
            var oy = (350 - photo.Bitmap.PixelHeight * scale) / 2;
            _photoCanvas.Children.Add(new Image
            { Source = photo.Bitmap, Width = photo.Bitmap.PixelWidth * scale, Height = photo.Bitmap.PixelHeight * scale });
            // ^1 is the image just added, placed at the letterbox offsets.
            Canvas.SetLeft(_photoCanvas.Children[^1], ox);
            Canvas.SetTop(_photoCanvas.Children[^1], oy);
            void Mark(Point p, string label, Brush brush)
            {
                var dot = new Ellipse { Width = 12, Height = 12, Stroke = brush, StrokeThickness = 2 };
                // The -6 offsets center the 12-pixel circle on the point; labels sit to its upper
                // right.
                Canvas.SetLeft(dot, ox + p.X * scale - 6);
                Canvas.SetTop(dot, oy + p.Y * scale - 6);
                _photoCanvas.Children.Add(dot);
                var text = Text(label, 12, brush);
                Canvas.SetLeft(text, ox + p.X * scale + 8);
                Canvas.SetTop(text, oy + p.Y * scale - 15);
                _photoCanvas.Children.Add(text);
            }
            for (var i = 0; i < photo.Corners.Count; i++)
            {
                // Corners are numbered 1 to 4 in click order.
                Mark(photo.Corners[i], "" + (i + 1), Brushes.DodgerBlue);
            }
            if (detected)
            {
                foreach (var (point, row) in photo.Points)
                {
                    // Detected points are labelled with the index of their row.
                    Mark(point, "" + row.Index, Brushes.DarkGreen);
                }
            }
            string[] names = { "左上", "右上", "右下", "左下" };
            if (_photoStatus != null)
            {
                // The names array is indexed by the corner count only while it is below 4, so it
                // names the next corner to click.
                _photoStatus.Text = detected ? $"认出 {photo.Points.Count} 个点（绿色）。"
                    : photo.Corners.Count < 4 ? $"点方框的{names[photo.Corners.Count]}角（{photo.Corners.Count}/4）"
                    : "四个角都点好了，填方框长宽后识别。";
            }
        }
    }
}
