using PelviZo.Core.Units;

namespace PelviZo.Core.Units
{
    /// <summary>
    /// 단위 정의 — symbol, 명칭, 카탈로그 카테고리, 기준대비 변환계수(ToBase)
    /// </summary>
    public class Unit
    {
        public string Symbol { get; }
        public string Name { get; }
        public UnitCategory Category { get; }
        /// <summary>기준 단위로 환산하는 계수</summary>
        public double ToBaseFactor { get; }

        /// <summary>
        /// With no factor given, the unit counts as a base unit of its category.
        /// </summary>
        public Unit(string symbol, string name, UnitCategory category, double toBaseFactor = 1.0)
        {
            Symbol = symbol;
            Name = name;
            Category = category;
            ToBaseFactor = toBaseFactor;
        }
    }
}
