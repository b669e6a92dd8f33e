/*
 * Keeps a name-keyed table of drawing shapes and styles, and edits registered shapes
 * geometrically. Registering writes the name onto the object and records the order in which names
 * were first registered, which GetAllShapes replays. Place, PlaceAt and PlaceOffset move a
 * registered shape in place by translating it so that a named anchor lands on a target point; the
 * last two take that point from another shape's anchor. MirrorX, MirrorY, Rotate and Copy work on
 * the object returned by Clone and hand it back without registering it. The private helpers fold
 * each shape's OffsetX and OffsetY into its own coordinates while transforming it.
 */
namespace PelviZo.Core.Drawing
{
    /// <summary>
    /// 命名几何体注册表。
    /// 注册命名几何体（shape）和命名样式（style），
    /// 支持按名称查取几何体，并提供定位、镜像、旋转和复制等结构化操作。
    /// </summary>
    public class ShapeRegistry
    {
        /// <summary>
        /// Name-to-shape lookup; registering a name that already exists replaces its entry.
        /// </summary>
        private readonly Dictionary<string, DrawingShape> _shapes = new Dictionary<string, DrawingShape>();
        private readonly Dictionary<string, DrawingStyle> _styles = new Dictionary<string, DrawingStyle>();
        /// <summary>
        /// Order of shape names kept apart from the lookup map; a name appears here once even when
        /// it is registered again.
        /// </summary>
        private readonly List<string> _shapeOrder = new List<string>();

        /// <summary>
        /// 注册一个命名几何体
        /// </summary>
        public void RegisterShape(string name, DrawingShape shape)
        {
            // The registry name overwrites any Name the shape already carried, so lookups by name
            // and shape.Name agree.
            shape.Name = name;
            _shapes[name] = shape;
            // Registering a name again keeps its original position: registering "a", then "b",
            // then "a" yields the order a, b, with the newer "a" object. The Contains scan is
            // linear in the number of names.
            if (!_shapeOrder.Contains(name))
                _shapeOrder.Add(name);
        }

        /// <summary>
        /// 注册一个命名样式
        /// </summary>
        public void RegisterStyle(string name, DrawingStyle style)
        {
            // Same rule as for shapes: the name is written onto the style, and a repeated name
            // replaces the earlier style.
            style.Name = name;
            _styles[name] = style;
        }

        /// <summary>
        /// 按名称获取几何体
        /// </summary>
        public DrawingShape? GetShape(string name)
        {
            // Unknown names give null rather than an exception; the structural methods below turn
            // that null into ArgumentException.
            return _shapes.TryGetValue(name, out var s) ? s : null;
        }

        /// <summary>
        /// 按名称获取样式
        /// </summary>
        public DrawingStyle? GetStyle(string name)
        {
            return _styles.TryGetValue(name, out var s) ? s : null;
        }

        /// <summary>
        /// 检查几何体是否存在
        /// </summary>
        public bool HasShape(string name) => _shapes.ContainsKey(name);

        /// <summary>
        /// 检查样式是否存在
        /// </summary>
        public bool HasStyle(string name) => _styles.ContainsKey(name);

        /// <summary>
        /// 获取所有几何体（按注册顺序）
        /// </summary>
        public IReadOnlyList<DrawingShape> GetAllShapes()
        {
            // A fresh list is built on each call, so callers may change it without affecting the
            // registry, but the shapes in it are the registered instances.
            var result = new List<DrawingShape>();
            foreach (var name in _shapeOrder)
            {
                // Names enter the order list only together with a map entry, and both are cleared
                // together, so this check drops nothing in practice.
                if (_shapes.TryGetValue(name, out var shape))
                    result.Add(shape);
            }
            return result;
        }

        /// <summary>
        /// 获取所有样式
        /// </summary>
        public IReadOnlyDictionary<string, DrawingStyle> GetAllStyles() => _styles;

        /// <summary>
        /// 清空所有注册
        /// </summary>
        public void Clear()
        {
            // Clearing all three collections together keeps the order list in step with the shape
            // map.
            _shapes.Clear();
            _styles.Clear();
            _shapeOrder.Clear();
        }

        // ==================== 结构化工具方法 ====================

        /// <summary>
        /// 移动几何体的指定锚点到目标坐标
        /// </summary>
        public void Place(string shapeName, string anchorName, double x, double y)
        {
            // The whole shape moves by the difference between its anchor's current position and
            // the target. Example: an anchor at (2,3) and a target of (10,5) give Translate(8,2).
            var shape = GetShape(shapeName);
            // An unknown shape name throws ArgumentException; what happens for an unknown anchor
            // name is decided by GetAnchor.
            if (shape == null) throw new ArgumentException($"Shape '{shapeName}' not found");

            var (ax, ay) = shape.GetAnchor(anchorName);
            var dx = x - ax;
            var dy = y - ay;
            shape.Translate(dx, dy);
        }

        /// <summary>
        /// 将几何体的锚点移动到参考几何体的某个锚点位置
        /// </summary>
        public void PlaceAt(string shapeName, string anchorName,
            string refShapeName, string refAnchorName)
        {
            // The reference shape is resolved first, so a missing reference throws before the
            // moved shape is looked up; the moved shape is the registered instance and changes in
            // place.
            var refShape = GetShape(refShapeName)
                ?? throw new ArgumentException($"Reference shape '{refShapeName}' not found");
            var (rx, ry) = refShape.GetAnchor(refAnchorName);
            // Behaves as PlaceOffset with both offsets zero.
            Place(shapeName, anchorName, rx, ry);
        }

        /// <summary>
        /// 将几何体的锚点移动到参考几何体的某个锚点位置（带偏移）
        /// </summary>
        public void PlaceOffset(string shapeName, string anchorName,
            string refShapeName, string refAnchorName,
            double dx, double dy)
        {
            var refShape = GetShape(refShapeName)
                ?? throw new ArgumentException($"Reference shape '{refShapeName}' not found");
            var (rx, ry) = refShape.GetAnchor(refAnchorName);
            // The offset is added to the reference anchor, not to the moving shape's anchor.
            // Example: a reference anchor at (4,0) with dx=1 and dy=-2 gives the target (5,-2).
            Place(shapeName, anchorName, rx + dx, ry + dy);
        }

        /// <summary>
        /// 沿 x=xLine 垂直轴镜像
        /// </summary>
        public DrawingShape MirrorX(string shapeName, double xLine)
        {
            var shape = GetShape(shapeName)
                ?? throw new ArgumentException($"Shape '{shapeName}' not found");
            // The mirroring is applied to the Clone result, not to the registered instance, and
            // the result is not registered; callers must call RegisterShape to keep it.
            var clone = shape.Clone();
            MirrorShapeX(clone, xLine);
            return clone;
        }

        /// <summary>
        /// 沿 y=yLine 水平轴镜像
        /// </summary>
        public DrawingShape MirrorY(string shapeName, double yLine)
        {
            var shape = GetShape(shapeName)
                ?? throw new ArgumentException($"Shape '{shapeName}' not found");
            // Same clone-then-mirror flow as MirrorX, reflecting y instead of x.
            var clone = shape.Clone();
            MirrorShapeY(clone, yLine);
            return clone;
        }

        /// <summary>
        /// 绕 (cx, cy) 旋转 angleDeg 度（逆时针为正）
        /// </summary>
        public DrawingShape Rotate(string shapeName, double angleDeg, double cx, double cy)
        {
            var shape = GetShape(shapeName)
                ?? throw new ArgumentException($"Shape '{shapeName}' not found");
            // RotateShape may return an object other than the clone (a rectangle becomes a
            // polygon), so its return value is passed on instead of the clone.
            var clone = shape.Clone();
            return RotateShape(clone, angleDeg, cx, cy);
        }

        /// <summary>
        /// 复制几何体（深度克隆）
        /// </summary>
        public DrawingShape Copy(string shapeName)
        {
            var shape = GetShape(shapeName)
                ?? throw new ArgumentException($"Shape '{shapeName}' not found");
            // Returns the Clone result without registering it; how deep the copy goes is decided
            // by DrawingShape.Clone.
            return shape.Clone();
        }

        /// <summary>
        /// 沿 x = xLine 镜像（修改原对象）
        /// 将横坐标关于 xLine 取对称
        /// </summary>
        private static void MirrorShapeX(DrawingShape shape, double xLine)
        {
            // Each case reflects the absolute x, taken as the stored coordinate plus OffsetX, with
            // x' = 2*xLine - x, then sets OffsetX to 0 so the offset is not applied twice.
            // Example: X=3, OffsetX=1 and xLine=5 give X=6 with no offset. A shape type with no
            // case here is left unchanged.
            switch (shape)
            {
                case RectShape rs:
                    // Rect 的左边界 = X, 右边界 = X + Width
                    // 镜像后: 新左边界 = 2*xLine - (X + Width), 新右边界 = 2*xLine - X
                    // 即: X_new = 2*xLine - (X + Width + offsetX), Width 不变
                    // Reflecting the right edge gives the new left edge. Example: X=1, Width=2,
                    // OffsetX=0, xLine=5 gives X=7, so the span 1..3 becomes 7..9.
                    rs.X = 2 * xLine - (rs.X + rs.Width + rs.OffsetX);
                    shape.OffsetX = 0;
                    break;

                case CircleShape cs:
                    // Only the centre moves; a reflection does not change the radius.
                    cs.CX = 2 * xLine - (cs.CX + cs.OffsetX);
                    shape.OffsetX = 0;
                    break;

                case LineShape ls:
                    // Both endpoints are reflected, so the line keeps its length and its endpoint
                    // order.
                    ls.X1 = 2 * xLine - (ls.X1 + ls.OffsetX);
                    ls.X2 = 2 * xLine - (ls.X2 + ls.OffsetX);
                    shape.OffsetX = 0;
                    break;

                case ArrowShape als:
                    als.X1 = 2 * xLine - (als.X1 + als.OffsetX);
                    als.X2 = 2 * xLine - (als.X2 + als.OffsetX);
                    shape.OffsetX = 0;
                    break;

                case ArcShape arcS:
                    arcS.CX = 2 * xLine - (arcS.CX + arcS.OffsetX);
                    // 镜像角度: angle' = 180 - angle
                    var origStart = arcS.StartAngle;
                    var origEnd = arcS.EndAngle;
                    // The ends are swapped as well as reflected, so an arc that ran upward from
                    // start to end still does. Example: start 0, end 90 becomes start 90, end 180.
                    arcS.StartAngle = 180 - origEnd;
                    arcS.EndAngle = 180 - origStart;
                    shape.OffsetX = 0;
                    break;

                case PolygonShape polyS:
                    // Each point takes both offsets into its new value, so OffsetX and OffsetY are
                    // both cleared afterwards; y is shifted but not reflected. Example: the point
                    // (1,2) with OffsetX=1, OffsetY=3 and xLine=0 becomes (-2,5).
                    for (int i = 0; i < polyS.Points.Count; i++)
                    {
                        var (px, py) = polyS.Points[i];
                        polyS.Points[i] = (
                            2 * xLine - (px + shape.OffsetX),
                            py + shape.OffsetY
                        );
                    }
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;

                case TextShape txS:
                    txS.X = 2 * xLine - (txS.X + shape.OffsetX);
                    shape.OffsetX = 0;
                    break;

                case DimShape ds:
                    // Both measured points are reflected, so the distance between them is
                    // unchanged.
                    ds.X1 = 2 * xLine - (ds.X1 + shape.OffsetX);
                    ds.X2 = 2 * xLine - (ds.X2 + shape.OffsetX);
                    // 标注偏移量也做镜像
                    ds.DimOffset = -ds.DimOffset;
                    shape.OffsetX = 0;
                    break;

                case AngleDimShape adS:
                    adS.CX = 2 * xLine - (adS.CX + shape.OffsetX);
                    var adStart = adS.StartAngle;
                    var adEnd = adS.EndAngle;
                    // Same reflect-and-swap rule as for ArcShape: an angle dimension running from
                    // 30 to 60 becomes 120 to 150.
                    adS.StartAngle = 180 - adEnd;
                    adS.EndAngle = 180 - adStart;
                    shape.OffsetX = 0;
                    break;

                case PointLoadShape plS:
                    // Example: X=4 and xLine=0 give X=-4, and an Angle of 30 becomes 150.
                    plS.X = 2 * xLine - (plS.X + shape.OffsetX);
                    // 力方向镜像: angle' = 180 - angle
                    plS.Angle = 180 - plS.Angle;
                    shape.OffsetX = 0;
                    break;

                case LineLoadShape llS:
                    // Only the two x values change; the y values and other properties stay as
                    // stored.
                    llS.X1 = 2 * xLine - (llS.X1 + shape.OffsetX);
                    llS.X2 = 2 * xLine - (llS.X2 + shape.OffsetX);
                    shape.OffsetX = 0;
                    break;

                case PolylineShape pls:
                    // Same handling as for PolygonShape: both offsets are folded into the points
                    // and only x is reflected.
                    for (int i = 0; i < pls.Points.Count; i++)
                    {
                        var (px, py) = pls.Points[i];
                        pls.Points[i] = (
                            2 * xLine - (px + shape.OffsetX),
                            py + shape.OffsetY
                        );
                    }
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;
            }
        }

        /// <summary>
        /// 沿 y = yLine 镜像（修改原对象）
        /// </summary>
        private static void MirrorShapeY(DrawingShape shape, double yLine)
        {
            // Counterpart of MirrorShapeX for a horizontal axis: y' = 2*yLine - (y + OffsetY),
            // then OffsetY is set to 0; x values and OffsetX stay as stored, except in the
            // point-list cases.
            switch (shape)
            {
                case RectShape rs:
                    // Reflecting the far edge Y + Height gives the new Y, and Height stays the
                    // same. Example: Y=1, Height=2 and yLine=5 give Y=7, so the span 1..3 becomes
                    // 7..9.
                    rs.Y = 2 * yLine - (rs.Y + rs.Height + shape.OffsetY);
                    shape.OffsetY = 0;
                    break;

                case CircleShape cs:
                    cs.CY = 2 * yLine - (cs.CY + shape.OffsetY);
                    shape.OffsetY = 0;
                    break;

                case LineShape ls:
                    ls.Y1 = 2 * yLine - (ls.Y1 + shape.OffsetY);
                    ls.Y2 = 2 * yLine - (ls.Y2 + shape.OffsetY);
                    shape.OffsetY = 0;
                    break;

                case ArrowShape als:
                    als.Y1 = 2 * yLine - (als.Y1 + shape.OffsetY);
                    als.Y2 = 2 * yLine - (als.Y2 + shape.OffsetY);
                    shape.OffsetY = 0;
                    break;

                case ArcShape arcS:
                    arcS.CY = 2 * yLine - (arcS.CY + shape.OffsetY);
                    // 镜像角度: angle' = -angle
                    var arcStart = arcS.StartAngle;
                    var arcEnd = arcS.EndAngle;
                    // The angles are negated and swapped, so start 0, end 90 becomes start -90,
                    // end 0, and start stays below end.
                    arcS.StartAngle = -arcEnd;
                    arcS.EndAngle = -arcStart;
                    shape.OffsetY = 0;
                    break;

                case PolygonShape polyS:
                    // Both offsets are folded into the points and only y is reflected. Example:
                    // the point (1,2) with OffsetX=1, OffsetY=0 and yLine=0 becomes (2,-2).
                    for (int i = 0; i < polyS.Points.Count; i++)
                    {
                        var (px, py) = polyS.Points[i];
                        polyS.Points[i] = (
                            px + shape.OffsetX,
                            2 * yLine - (py + shape.OffsetY)
                        );
                    }
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;

                case TextShape txS:
                    txS.Y = 2 * yLine - (txS.Y + shape.OffsetY);
                    shape.OffsetY = 0;
                    break;

                case DimShape ds:
                    ds.Y1 = 2 * yLine - (ds.Y1 + shape.OffsetY);
                    ds.Y2 = 2 * yLine - (ds.Y2 + shape.OffsetY);
                    // As in MirrorShapeX, the dimension offset changes sign with the reflection.
                    ds.DimOffset = -ds.DimOffset;
                    shape.OffsetY = 0;
                    break;

                case AngleDimShape adS:
                    adS.CY = 2 * yLine - (adS.CY + shape.OffsetY);
                    var adStart = adS.StartAngle;
                    var adEnd = adS.EndAngle;
                    // Negate and swap: an angle dimension running from 30 to 60 becomes -60 to
                    // -30.
                    adS.StartAngle = -adEnd;
                    adS.EndAngle = -adStart;
                    shape.OffsetY = 0;
                    break;

                case PointLoadShape plS:
                    // Example: Y=2 and yLine=0 give Y=-2, and an Angle of 30 becomes -30.
                    plS.Y = 2 * yLine - (plS.Y + shape.OffsetY);
                    // 力方向反向: angle' = -angle
                    plS.Angle = -plS.Angle;
                    shape.OffsetY = 0;
                    break;

                case LineLoadShape llS:
                    llS.Y1 = 2 * yLine - (llS.Y1 + shape.OffsetY);
                    llS.Y2 = 2 * yLine - (llS.Y2 + shape.OffsetY);
                    shape.OffsetY = 0;
                    break;

                case PolylineShape pls:
                    for (int i = 0; i < pls.Points.Count; i++)
                    {
                        var (px, py) = pls.Points[i];
                        pls.Points[i] = (
                            px + shape.OffsetX,
                            2 * yLine - (py + shape.OffsetY)
                        );
                    }
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;
            }
        }

        /// <summary>
        /// 绕 (cx, cy) 旋转（逆时针）
        /// </summary>
        private static DrawingShape RotateShape(DrawingShape shape, double angleDeg, double cx, double cy)
        {
            // Converts degrees to radians; with the formula below, positive angles turn
            // counterclockwise when y grows upward.
            double rad = angleDeg * System.Math.PI / 180.0;
            double cosA = System.Math.Cos(rad);
            double sinA = System.Math.Sin(rad);

            // The offsets are read once and added to every coordinate, because rotation about (cx,
            // cy) has to act on absolute positions; each case then sets the offsets to zero.
            double offsetX = shape.OffsetX;
            double offsetY = shape.OffsetY;

            // 将坐标绕中心旋转的辅助方法
            (double rx, double ry) RotPoint(double px, double py)
            {
                // Rotates the vector from the centre. Example: (1,0) rotated 90 degrees about
                // (0,0) gives about (0,1); cos of 90 degrees is not exactly zero in double
                // arithmetic, so tiny residues can remain.
                double dx = px - cx;
                double dy = py - cy;
                return (
                    cx + dx * cosA - dy * sinA,
                    cy + dx * sinA + dy * cosA
                );
            }

            switch (shape)
            {
                // A rotated rectangle is no longer axis-aligned, so it is replaced by a new
                // PolygonShape made of its four corners in order, with the offsets folded in, and
                // the clone passed in is dropped. Example: X=0, Y=0, Width=2, Height=1 rotated 90
                // degrees about the origin gives (0,0), (0,2), (-1,2), (-1,0).
                case RectShape rs:
                    // 矩形旋转后用四个角构成的 Polygon 表示
                    var x0 = rs.X + offsetX;
                    var y0 = rs.Y + offsetY;
                    var w = rs.Width;
                    var h = rs.Height;
                    var (p1x, p1y) = RotPoint(x0, y0);
                    var (p2x, p2y) = RotPoint(x0 + w, y0);
                    var (p3x, p3y) = RotPoint(x0 + w, y0 + h);
                    var (p4x, p4y) = RotPoint(x0, y0 + h);
                    // Of the rectangle's own properties, only Name and a cloned Style carry over
                    // to the polygon.
                    var polyRot = new PolygonShape
                    {
                        Name = shape.Name,
                        Style = shape.Style.Clone()
                    };
                    polyRot.Points.Add((p1x, p1y));
                    polyRot.Points.Add((p2x, p2y));
                    polyRot.Points.Add((p3x, p3y));
                    polyRot.Points.Add((p4x, p4y));
                    return polyRot;

                case CircleShape cs:
                    // Only the centre moves; the radius is unchanged.
                    var (cnx, cny) = RotPoint(cs.CX + offsetX, cs.CY + offsetY);
                    cs.CX = cnx;
                    cs.CY = cny;
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;

                case LineShape ls:
                    var (lx1, ly1) = RotPoint(ls.X1 + offsetX, ls.Y1 + offsetY);
                    var (lx2, ly2) = RotPoint(ls.X2 + offsetX, ls.Y2 + offsetY);
                    ls.X1 = lx1; ls.Y1 = ly1; ls.X2 = lx2; ls.Y2 = ly2;
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;

                case ArrowShape als:
                    var (alx1, aly1) = RotPoint(als.X1 + offsetX, als.Y1 + offsetY);
                    var (alx2, aly2) = RotPoint(als.X2 + offsetX, als.Y2 + offsetY);
                    als.X1 = alx1; als.Y1 = aly1; als.X2 = alx2; als.Y2 = aly2;
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;

                case ArcShape arcS:
                    var (acx, acy) = RotPoint(arcS.CX + offsetX, arcS.CY + offsetY);
                    arcS.CX = acx; arcS.CY = acy;
                    // Both angles shift by the rotation with no wrapping, so a start of 300
                    // rotated by 90 becomes 390.
                    arcS.StartAngle = arcS.StartAngle + angleDeg;
                    arcS.EndAngle = arcS.EndAngle + angleDeg;
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;

                case PolygonShape polyS:
                    for (int i = 0; i < polyS.Points.Count; i++)
                    {
                        // Every vertex is rotated with the offsets already added, so the offsets
                        // can be set to zero after the loop.
                        var (px, py) = RotPoint(polyS.Points[i].Item1 + offsetX, polyS.Points[i].Item2 + offsetY);
                        polyS.Points[i] = (px, py);
                    }
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;

                case TextShape txS:
                    // Only the text's anchor point moves; nothing here changes the orientation of
                    // the text itself.
                    var (tx, ty) = RotPoint(txS.X + offsetX, txS.Y + offsetY);
                    txS.X = tx; txS.Y = ty;
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;

                case DimShape ds:
                    var (dx1, dy1) = RotPoint(ds.X1 + offsetX, ds.Y1 + offsetY);
                    var (dx2, dy2) = RotPoint(ds.X2 + offsetX, ds.Y2 + offsetY);
                    ds.X1 = dx1; ds.Y1 = dy1; ds.X2 = dx2; ds.Y2 = dy2;
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;

                case AngleDimShape adS:
                    var (adcx, adcy) = RotPoint(adS.CX + offsetX, adS.CY + offsetY);
                    adS.CX = adcx; adS.CY = adcy;
                    adS.StartAngle = adS.StartAngle + angleDeg;
                    adS.EndAngle = adS.EndAngle + angleDeg;
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;

                case PointLoadShape plS:
                    var (plx, ply) = RotPoint(plS.X + offsetX, plS.Y + offsetY);
                    plS.X = plx; plS.Y = ply;
                    // The load direction turns with the shape: an Angle of 30 rotated by 45
                    // becomes 75, with no wrapping.
                    plS.Angle = plS.Angle + angleDeg;
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;

                case LineLoadShape llS:
                    var (llx1, lly1) = RotPoint(llS.X1 + offsetX, llS.Y1 + offsetY);
                    var (llx2, lly2) = RotPoint(llS.X2 + offsetX, llS.Y2 + offsetY);
                    llS.X1 = llx1; llS.Y1 = lly1; llS.X2 = llx2; llS.Y2 = lly2;
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;

                case PolylineShape pls:
                    for (int i = 0; i < pls.Points.Count; i++)
                    {
                        var (px, py) = RotPoint(pls.Points[i].Item1 + offsetX, pls.Points[i].Item2 + offsetY);
                        pls.Points[i] = (px, py);
                    }
                    shape.OffsetX = 0;
                    shape.OffsetY = 0;
                    break;
            }

            // Every case except RectShape changes and returns the same instance; types with no
            // case come back unchanged.
            return shape;
        }
    }
}
