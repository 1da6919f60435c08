/*
 * Converts points between a VF coordinate frame and a WC frame. Each axis is shifted by the fixed
 * VF origin TVF, scaled, has Y and Z exchanged with an optional sign flip, and is then shifted by
 * the WC centre TWC. The constructor fixes every factor, and the two transform methods undo each
 * other.
 */
using System;

namespace CloudClient.LorriRa
{
    [Serializable]
    public class LorriRaAffineTransform
    {
        public struct sAffineVector
        {
            public double X;
            public double Y;
            public double Z;
        };

        public enum eTransformMode
        {
            TM_YZ_SWAP = 0,
            TM_YZ_ROTATE = 1
        }

        #region PRIVATE
        public double S;
        public double iS;
        public double[] TVF = new double[3];
        public double[] TWC = new double[3];
        public double R3;
        #endregion

        #region PUBLIC

        #region CONSTRUCTORS
        // Rotation is +90 on the x (left-handed semantics)
        public LorriRaAffineTransform(sAffineVector WC_CENT, double VF_SCALE, eTransformMode MODE)
        {
            // A VF_SCALE of 3 gives S = 1 and iS = 1. A VF_SCALE of 0 makes iS infinite rather
            // than throwing, because this is double division.
            S   = VF_SCALE / 3.0;
            iS  = 1.0 / S;
            
            // R3 is always +1 or -1, so it is its own reciprocal, which lets WC_TO_VF multiply by
            // it together with iS.
            switch (MODE)
            {
                case eTransformMode.TM_YZ_SWAP:   R3  = 1.0;   break;
                case eTransformMode.TM_YZ_ROTATE: R3  = -1.0;  break;
                default:                          R3  = 1.0;   break;
            }

            TVF[0] = 640 * 1024 * 768.0; TVF[1] = 120.0 * 1024.0; TVF[2] = 640 * 1024 * 768.0;

            TWC[0] = WC_CENT.X;
            TWC[1] = WC_CENT.Y;
            TWC[2] = WC_CENT.Z;
        }
        #endregion

        #region TRANSFORMS
        public sAffineVector VF_TO_WC(sAffineVector VFC)
        {
            // Example with S = 1 and R3 = -1: the VF point TVF plus (1, 2, 3) maps to TWC plus (1,
            // -3, 2).
            return new sAffineVector
            {
                X = (VFC.X - TVF[0]) *  S + TWC[0],
                Y = (VFC.Z - TVF[2]) * R3 * S + TWC[1],
                Z = (VFC.Y - TVF[1]) *  S + TWC[2]
            };

        }

        public sAffineVector WC_TO_VF(sAffineVector WCC)
        {
            return new sAffineVector
            {
                X = (WCC.X - TWC[0]) * iS + TVF[0],
                Y = (WCC.Z - TWC[2]) * iS + TVF[1],
                Z = (WCC.Y - TWC[1]) * R3 * iS + TVF[2]
            };

        }
        #endregion

        #endregion
    };
}
