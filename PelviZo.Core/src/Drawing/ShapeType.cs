using System.Numerics;

namespace PelviZo.Core.Drawing;

/// <summary>Shape types for the pad/drawing canvas, split by category.</summary>
public enum ShapeType
{
    // ── Geometry ──
    Rect,       // 네모
    /// <summary>
    /// Numbering runs from Rect at 0 through Polyline with no gaps; the section headings only group
    /// members.
    /// </summary>
    Circle,     // 동그라미
    Line,       // 직선
    Arc,        // 곡선

    // ── Engineering annotations ──
    Polygon,    // 다각형
    Text,       // 글상자
    Dim,        // 치수선
    AngleDim,   // 각도
    Arrow,      // 설계 화살표 (지시선 — mode=0 방향 fade, mode=1 회전 fade)

    // ── Load symbols (구조) ──
    PointLoad,  // 점하중 (집중하중)
    LineLoad,   // 선하중 (분포하중)

    // ── Schematic drawing ──
    Polyline    // 클릭별 포인트를 누적해 한 번 그림 — 단축 표면 사각형 (면 채우기 + 외곽선)
}
