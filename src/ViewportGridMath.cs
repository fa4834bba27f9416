/*
 * Grid spacing and fade math for a viewport. SpacingBlend picks a fine spacing and its double from
 * a camera distance, and Opacity gives the smoothstep fade that decides how strongly the coarse
 * grid shows.
 */
using System;

namespace CraftSettings {
    public static class ViewportGridMath {
        const double Minimum=0.1;
        public static void SpacingBlend(float distance,out float fine,out float coarse,out float coarseOpacity){
            if (float.IsNaN(distance) || float.IsInfinity(distance)) {
                fine=coarse=1f; coarseOpacity=0f; return;
            }
            double target=Math.Max(Minimum,Math.Abs(distance)/40.0);
            // The fine spacing is 0.1 times a power of two. Example: distance 20 gives target 0.5
            // and log2(5) ≈ 2.32 rounds down to 2, so fine is 0.4 and coarse is 0.8. Opacity(0.5,
            // 0.54, 0.8) returns 1, so coarseOpacity is 0.
            double result=Minimum*Math.Pow(2,Math.Floor(Math.Log(target/Minimum,2)));
            fine=(float)result;
            coarse=fine*2f;
            coarseOpacity=1f-Opacity((float)target,fine*1.35f,coarse);
        }
        public static float Opacity(float distance,float fadeStart,float fadeEnd){
            if (float.IsNaN(distance) || float.IsInfinity(distance) || float.IsNaN(fadeStart)
                || float.IsInfinity(fadeStart) || float.IsNaN(fadeEnd) || float.IsInfinity(fadeEnd)
                || distance<0 || fadeStart<0 || fadeEnd<=fadeStart) return 0f;
            if (distance<=fadeStart) return 1f;
            if (distance>=fadeEnd) return 0f;
            double amount=((double)distance-fadeStart)/(fadeEnd-fadeStart);
            // The smoothstep term 3a² − 2a³ is subtracted from 1, so the result falls smoothly
            // from 1 at fadeStart to 0 at fadeEnd.
            return (float)(1-amount*amount*(3-2*amount));
        }
    }
}
