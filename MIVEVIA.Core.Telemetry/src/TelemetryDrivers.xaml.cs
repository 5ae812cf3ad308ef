/*
 * Lists the telemetry drivers with explicit serializable codes 0 to 26 plus GenericRemote at -1;
 * explicit numbering keeps stored values stable when members are reordered.
 */
using System;

namespace MIVEVIA.Core.Telemetry
{
    /// <summary>
    /// Supported telemetry drivers
    /// </summary>
	[Serializable]
	public enum TelemetryDrivers{IES_RS232=0,Burle=1,Videmech=2,Vcl=3,CheckPoint=4,Sensormatic=5,BaxallFSK=6,VclFSK=7,
		MercerFSK=8,PelcoP=9,VclVTV=10,Conway=11,Molynx=12,MeyerTech=13,BurleFixed=14,Mercerd250MPT=15,Dennard=16,
		BurleDennard=17,DiamondElectronics=18,Panasonic=19,Kalatel=20,Merit=21,InvalidDriver=22,PelcoD=23,MIC1_300=24,
		Sanyo=25,EIMC=26,
		GenericRemote=-1};
}
