using System;

namespace CraftSettings {
    public static class VesselUnits {
        /// <summary>
        /// Pounds per tonne.
        /// </summary>
        const double ImperialMass=2204.622621848776d;
        public static double Mass(double tonnes,bool imperial)=>tonnes*(imperial?ImperialMass:1d);
        public static double Tonnes(double value,bool imperial)=>value/(imperial?ImperialMass:1d);
        /// <summary>
        /// A foot is exactly 0.3048 m.
        /// </summary>
        public static double Length(double metres,bool imperial)=>imperial?metres/0.3048:metres;
    }
    public static class VesselMassMath {
        /// <summary>
        /// Returns the gas units that move current to target; a negative result means removal, and
        /// no more than the available gas is removed. For example, current 10, target 12 and density
        /// 0.0001 give 20000. A NaN density passes the check but yields NaN, which then throws.
        /// </summary>
        public static double RequiredUnits(double current,double target,double density,double available) {
            if (double.IsNaN(target) || double.IsInfinity(target) || target <= 0d)
                throw new ArgumentException("전체무게는 0보다 큰 숫자로 입력하세요.");
            if (density <= 0d) throw new ArgumentException("XenonGas 밀도가 올바르지 않습니다.");
            double needed = (target - current) / density;
            if (double.IsNaN(needed) || double.IsInfinity(needed))
                throw new ArgumentException("질량 입력값이 너무 큽니다.");
            return Math.Max(needed, -available);
        }
    }
}
