using System;
using System.Collections;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using C1.C1Excel;

namespace PRIDALIN.JalviRel
{
	public partial class ConfigManagerTools
    {
		#region Public types		
		public delegate void OnStatusChanged(object sender, TaskStatusEventArgs event_args);
		#endregion

		#region IEC Structures and enums
        private partial class  IECSettingsBlock
        {
		/// <summary>
		/// The values are TMR register values, not baud rates, so each table is valid only for the
		/// unit model and clock speed in its name. For each model and clock, serial0 and serial1
		/// give different values for the same rate, so the tables cannot be swapped.
		/// </summary>
		private enum e_serial0_baud_iec_tk5xx_18mhz
        {
            _1200   = 784, /* TMR register value */
            _2400   = 904,
            _4800   = 964,
            _9600   = 994,
            _19200  = 1009,
            _38400  = 1016,
            _57600  = 1019,
        }

        private enum e_serial1_baud_iec_tk5xx_18mhz
        {     
            _1200   = 544,   /* TMR register value */
            _2400   = 784,
            _4800   = 904,
            _9600   = 964,
            _19200  = 994,
            _38400  = 1009,
            _57600  = 1014,
        }

        private enum e_serial0_baud_iec_tk5xx_11mhz
        {
            _1200   = 880,  /* TMR register value */
            _2400   = 952,
            _4800   = 988,
            _9600   = 1006,
            _19200  = 1015,
            _38400  = 1019,
            _57600  = 1021,
        }

        private enum e_serial1_baud_iec_tk5xx_11mhz
        {
            _1200   = 736,  /* TMR register value */
            _2400   = 880,
            _4800   = 952,
            _9600   = 988,
            _19200  = 1006,
            _38400  = 1015,
            _57600  = 1018,
        }

        /// <summary>
        /// There is no _38400 or _57600 entry, so these rates have no serial0 value for TK400.
        /// Values rise with the rate here, the same as in the other tables.
        /// </summary>
        private enum e_serial0_baud_iec_tk400
        {
            _1200   = 432,
            _2400   = 728,
            _4800   = 1004,
            _9600   = 1270,
            _19200  = 1531,
        }

        /// <summary>
        /// Unlike the serial0 table, this one starts at _2400 and goes up to _115200.
        /// </summary>
        private enum e_serial1_baud_iec_tk400
        {
            _2400   = 528,
            _4800   = 904,
            _9600   = 1220,
            _19200  = 1506,
            _38400  = 1777,
            _57600  = 2038,
            _115200 = 2299,
        }

		  public class TRegPrgFieldComparer : IComparer 
          {
            /// <summary>
            /// Sorts in descending p1_index order: a larger index returns -1, so it comes first.
            /// Equal indexes compare as 0 and keep no defined relative order under an unstable
            /// sort.
            /// </summary>
            public int Compare(object x, object y)
            {
                // Every item must be a TRegPrgField; any other object makes the cast throw
                // InvalidCastException.
                if (((TRegPrgField)x).p1_index > ((TRegPrgField)y).p1_index) return -1;
                else if (((TRegPrgField)x).p1_index == ((TRegPrgField)y).p1_index) return 0;
                else if (((TRegPrgField)x).p1_index < ((TRegPrgField)y).p1_index) return 1;
                else return 0;
            }
          }
        
          /// <summary>
          /// description holds up to 40 characters plus a terminating zero, which makes 41 bytes in
          /// the block. ioa uses 8 bytes for IEC103, but only its first byte for IEC101, IEC102 and
          /// CSO.
          /// </summary>
          public struct TDataPoint
          {
            public ushort data_descr_index;     /* Data descr index in exe file, not used in RTU */
            public byte obj_type;				/* Object type */
            public byte type;					/* Data type u16, u32, float etc */
            public byte[] ioa;       			/* IEC103 module used -> 8 bytes (ASCII = 3Byte), IEC101, IEC102 and CSO used -> first 1 byte each */
            public float deviat;				/* Deviat (not in use) float: 4 byte */
            public float scale;					/* Scale u16 og u32: 4 byte */
            public byte offset;				    /* (not in use) byte: 1 byte */
            public byte bit;					/* (not in use): 1byte */
            public uint max_value;			    /* Max value (Not in Use) : 4 byte */ 
            public string description;     		/* 40 char + \0 = 41 byte */
            public byte  p1_reg_data_type;		/* u16, u32, float etc: 1 byte */
            public byte p1_index;		    	/* Index in data table: 1 byte */
            public byte idx_bin_32;				/* 32 bits field count: 1 byte */
            /// <summary>
            /// idx_bit is calculated automatically, so values set here are not kept.
            /// </summary>
            public byte idx_bit;				/* Bit shifting calculated automatically in initEIC_Settings*/
          };

          public struct TErrorPack
          {
		    public byte[] errIECIA;
		    public string errTxt;
          }

          public struct TRegCfg
          {
            public byte[] dev_id;		    /* Device indentification string */
            public byte poll_type;			/* Poll type, p1 or rps */
            public byte[] poll_string;		/* Hex string of p1 2 bytes or 1 byte address rps */
            public byte no_prg_fld;			/* Programmabel pollings */
            public ushort pPrgFields;		/* Pointer to prg fields , not in RTU - IEC103 10.05.07*/
            public byte sim_bytes;			/* Numbr of bytes read from register p1_sim_block */
            public byte sec_offset;			/* Poll Start with a offset in register p1_sim_block */
            public byte msec_offset;		/* Same for msec, not used in IEC103 10.05.07 */
            /// <summary>
            /// Only this many of the 32 data point slots are in use.
            /// </summary>
            public byte byNrOfDataPoints;	/* Data points in use from total 32 */
            public ushort pDataPointStart;	/* Pointer to dynmamic data */
            public byte rps_param;			/* Extra parameter for rps, unused in IEC103 10.05.07 */
            public byte template;			/* Template num */
            public TErrorPack[] reg_stat; /* Holds information about registers status */
          }

          public struct TRegCmd
          {
            public ushort cmd_descr_index;      /* Command describtion index not in use RTU */
            /// <summary>
            /// Valid types are 0 (status), 3 (digital) and 12 (analog); max applies to analog
            /// outputs.
            /// </summary>
            public byte out_type;				/* Command type 0-Ststus, 3-Digital, 12-Analog */
            public byte[] ioa;       			/* IEC103 module used -> 8 bytes (ASCII = 3Byte), IEC101, IEC102 and CSO used -> first 1 byte each */
            public sbyte scale;			        /* Scale byte 1 byte */
            public ushort command;		        /* Command on/0ff or pulse len */
            public uint max;				    /* Max possible value for analog output */
            public string descr;	     		/* 40 char + \0 = 41 byte */
          };
          
          public struct TRegPrgField
          {
            public byte byRegDataType;  /* u16, u32, float etc: 1 byte */
            public ushort pDataPoint;   /* Pointer to DataPoints: 2 byte */
            public byte p1_index;  	    /* Index in data table: 1 byte */
            public byte prg_idx_bin_32; /* Bit field shifting within a data type */
          };

          /* IEC Size of variables in IEC Config file */
          private enum e_iec_block_size
          {
		    /// <summary>
		    /// Block lengths differ between protocols and between TK400 and other units: each TK400
		    /// length is 20 bytes larger than the matching non-TK400 length, e.g. 21764 - 21744 =
		    /// 20.
		    /// </summary>
		    par_length_101          = 21744,      /* 21744 byte IEC101*/
		    par_length_103          = 21253,      /* 21253 byte IEC103*/
		    par_length_102          = 21852,      /* 21852 byte IEC104*/
		    par_length_101_tk400    = 21764,      /* 21764 byte IEC101 TK400 FW > 1.07 */
		    par_length_103_tk400    = 21273,      /* 21273 byte IEC103*/
		    par_length_102_tk400    = 21872,      /* 21872 byte IEC104*/
		    par_length_cso          = 143,        /* 143 */
          }

		private enum e_converter_type
		{
			e_conv_with_jumpers,
			e_conv_without_jumpers,
			e_conv_REGPE,       
            e_conv_TK400,    
		};
        }
		
		/// <summary>
		/// Reload values are per model and clock. A 10 ms value cannot be found by scaling the 1 ms
		/// value, so each period needs its own entry.
		/// </summary>
		private enum e_timer_reload
		{
			tk5xx_18mhz_reload_1ms = 64000,
			tk5xx_18mhz_reload_10ms = 50176,
			tk5xx_11mhz_reload_1ms = 64614,
			tk5xx_11mhz_reload_10ms = 56320,
			tk400_reload_1ms = 62464
		}
		
		/// <summary>
		/// These DNP values are not the same as the IEC TK400 tables; the TK5xx values match the
		/// IEC serial tables at the same rate and clock.
		/// </summary>
		private enum e_serial1_baud_dnp
		{
			tk400_serial1_38400 = 241,
			tk400_serial1_57600 = 246,
			tk5xx_18mhz_serial1_38400 = 1009,
			tk5xx_18mhz_serial1_57600 = 1014,
			tk5xx_11mhz_serial1_38400 = 1015,
			tk5xx_11mhz_serial1_57600 = 1018
		}
		
		private enum e_serial0_baud_dnp
		{
			tk400_serial0_9600  = 246,
			tk400_serial0_19200 = 251,
			tk5xx_18mhz_serial0_9600 = 994,
			tk5xx_18mhz_serial0_19200 = 1009,
			tk5xx_11mhz_serial0_9600 = 1006,
			tk5xx_11mhz_serial0_19200 = 1015
		}
		
		/// <summary>
		/// The order of p1 and rps sets their numeric values 0 and 1, which poll_type stores as a
		/// byte.
		/// </summary>
		private enum e_poll_type
		{
			p1,
			rps
		}
        #endregion
    }
}
