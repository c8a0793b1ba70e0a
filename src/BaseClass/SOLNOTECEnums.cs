/*
 * Declares the enums for light mode, movement state, light, switch and cover categories, and logic
 * operators. In most of them unknown is the default zero value.
 */
namespace SOLNOTEC.BaseClass {
	public enum SOLNOTECLightMode {
		hsv,
		cct
	}
	
	public enum SOLNOTECMoveState {
		unknown,
        closed,
        opening,
        opened,
        closing,
        stopped
    }
	public enum SOLNOTECLightCat {
		unknown,
		switched,
		dimmable,
		dimmableTunable,
		colorHSV,
		colorHSVTunable
	}

	public enum SOLNOTECSwitchCat {
		unknown,
		switched,
		outlet
	}
	public enum SOLNOTECCoverCat {
		unknown,
		shade,
		curtain,
		garagedoor,
		door,
		gate
	}
	public enum SOLNOTECLogicType {
		And,
		Or,
		Xor
	}
}
