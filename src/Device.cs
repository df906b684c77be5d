/*
 * Talks to attached measuring devices through the Port in cPort by building request frames,
 * writing them and polling the port until a matching reply arrives or a time limit passes. The
 * TransferMessage… methods each build one frame layout: data values become one nibble per byte,
 * then ASCII hex characters, with a nibble checksum and a 0x0D terminator. Each one scans the
 * bytes it reads for a reply window with the same encoding. The Read…, Write… and Loader_… methods
 * sit on top of these transfers and store what they learn in the public fields. Execute drives the
 * build-number and legacy serial-number probes as a state machine, doing one step per Status call.
 */
using System;
using System.Windows.Forms;

namespace LanviVex
{
	/// <summary>
	/// Holds the identity learned from one device (name, brand, type, build number, serial string,
	/// radio flag) and the probe state. Every transfer uses cPort, so cPort must be set before any
	/// method that talks to the device is called.
	/// </summary>
	class Device
	{

	// STRUCTURE

		public ExecState eExecState;
		/// <summary>
		/// Shared by every transfer method. The parameterless constructor leaves it null, so it
		/// must be assigned before any transfer.
		/// </summary>
		public Port cPort;
		/// <summary>
		/// Set by the ReadBuildNumber_… methods, ReadLegacyDeviceSerialNr and the Execute serial
		/// path. It can be null after a failed legacy EEPROM read.
		/// </summary>
		public string cDeviceSerialNr;
		public DeviceName eDeviceName;
		public DeviceBrand eDeviceBrand;
		public DeviceType eDeviceType;
		/// <summary>
		/// A 12-bit build number taken from bits 16..27 of a reply, or from three nibbles of the
		/// query reply in BlueSYSTEM_Querry.
		/// </summary>
		public Int32 nBuildNumber;
		/// <summary>
		/// Set by the probe methods. ReadBuildNumber_ReadDeviceTypeAndHasRadioAndRadioEnable may
		/// also write it back to the device.
		/// </summary>
		public Boolean fRadioEnable;
		/// <summary>
		/// Counts failed LegacyDeviceConnected attempts in Execute. It is reset to 0 by the
		/// …LegacyDeviceConnected_Init state.
		/// </summary>
		public Int32 nMinilevelConnected_Try;

		/// <summary>
		/// Leaves cPort null. Only the second constructor makes the object ready for transfers
		/// without a later assignment to cPort.
		/// </summary>
		public Device()
		{
			eExecState = ExecState.Idle;
		}

		public Device(Port cPort)
		{
			eExecState = ExecState.Idle;
			this.cPort = cPort;
		}


		/// <summary>
		/// Sends one sector of lpExtendedData to a loader, using a frame with 0x01 at the start,
		/// 0x02 before the checksum and 0x03 at the end. Returns false only on timeout. A true
		/// return reports through lpWriteVerfied[0] whether the 0x55 byte (true) or the 0x3C byte
		/// (false) came back. nExtendedDataOffset is used both as the address sent and as the index
		/// into lpExtendedData, so the array must reach offset+count.
		/// </summary>
		public Boolean TransferMessageSectorToLoaderLM2000CL2000(Byte[] lpExtendedData, Int32 nExtendedDataOffset, Int32 nExtendedDataCount, Boolean[] lpWriteVerfied)
		{
			// The frame needs 13+2*count bytes, so this 1000-byte buffer holds at most 493 data
			// bytes per call.
			Byte[] aOutputData = new Byte[1000];

			Int32 i;
			Int32 n,   nCheckSum;

			Int64 dwTime;

			// The wait grows with the payload and shrinks with the baud rate, using integer
			// division. Example: 256 bytes at 9600 baud gives 500 + 5,120,000/9600 = 500 + 533 =
			// 1033.
			Int32 nExecutionDelayMS = 500 + nExtendedDataCount*20000/cPort.nBaudrate;

			// Only the first sector, whose offset equals the base 0x80000 that
			// Loader_WriteBlock64ToProg adds, gets this two-byte lead-in. Each byte is followed by
			// a busy wait, and the first wait is five times the second.
			if (nExtendedDataOffset == 0x80000)  // =524288
			{
				aOutputData[0] = 0x71;  //'q'
				cPort.Write(aOutputData, 0x01);

				dwTime = Timer.DateTimeNow();
				while (!Timer.DelayExpiredSince(5*1000*1000, dwTime));

				aOutputData[0] = 0x06;  // ACK
				cPort.Write(aOutputData, 0x01);

				dwTime = Timer.DateTimeNow();
				while (!Timer.DelayExpiredSince(1*1000*1000, dwTime));
			}

			  // Bytes 1..6 carry the 24-bit offset as six nibbles, high first. Offset 0x080040
			  // becomes 0,8,0,0,4,0.
			  n = 0;
			  aOutputData[n++] = 0x01;
			  aOutputData[n++] = (Byte)((nExtendedDataOffset >> 20) & 0xF);
			  aOutputData[n++] = (Byte)((nExtendedDataOffset >> 16) & 0xF);
			  aOutputData[n++] = (Byte)((nExtendedDataOffset >> 12) & 0xF);
			  aOutputData[n++] = (Byte)((nExtendedDataOffset >> 8) & 0xF);
			  aOutputData[n++] = (Byte)((nExtendedDataOffset >> 4) & 0xF);
			  aOutputData[n++] = (Byte)((nExtendedDataOffset >> 0) & 0xF);
			  // Each data byte is split into high and low nibbles by /0x10 and %0x10. Byte 0xA7
			  // becomes 10 then 7.
			  for(i = 0; i < nExtendedDataCount; i++)
			  {
			    aOutputData[n++] = (Byte)(lpExtendedData[nExtendedDataOffset+i]/0x10);
			    aOutputData[n++] = (Byte)(lpExtendedData[nExtendedDataOffset+i]%0x10);
			  }
			  // Converts indices 1..6+2*count to hex characters (10→'A' by +55, 7→'7' by +48). The
			  // checksum adds up these character codes, not the nibble values, and the leading
			  // 0x01 is left out.
			  nCheckSum = 0;
			  for(i = 1; i < (7+2*nExtendedDataCount); i++)
			  {
			    if(aOutputData[i] > 9)
			      aOutputData[i] += 55;  //0x41-0xA
			    else
			      aOutputData[i] += 48;  //0x30
			    nCheckSum += aOutputData[i];
			  }
			  // Only the low 16 bits of the checksum are sent, as four hex characters at
			  // 8..11+2*count. The 0x02 and 0x03 markers are placed around them and are not
			  // converted.
			  aOutputData[7+2*nExtendedDataCount] = 0x02;
			  aOutputData[8+2*nExtendedDataCount] = (Byte)((nCheckSum >> 12) & 0xF);
			  aOutputData[9+2*nExtendedDataCount] = (Byte)((nCheckSum >> 8) & 0xF);
			  aOutputData[10+2*nExtendedDataCount] = (Byte)((nCheckSum >> 4) & 0xF);
			  aOutputData[11+2*nExtendedDataCount] = (Byte)((nCheckSum >> 0) & 0xF);
			  for(i = 8+2*nExtendedDataCount; i < (12+2*nExtendedDataCount); i++)
			  {
			    if(aOutputData[i] > 9)
			      aOutputData[i] += 55;  //0x41-0xA
			    else
			      aOutputData[i] += 48;  //0x30
			  }
			  aOutputData[12+2*nExtendedDataCount] = 0x03;
	  

			// Clearing the queues before the write drops stale input. Clearing after it discards
			// anything that arrived during the write, so only later bytes are judged as the
			// answer.
			cPort.ClearQueues();
			cPort.Write(aOutputData, 13+2*nExtendedDataCount);
			cPort.ClearQueues();


			// The limit is nExecutionDelayMS scaled by 10*1000 in the units Timer uses.
			dwTime = Timer.DateTimeNow();
			while (true)
			{
			// break message: loop until timeout
				if (Timer.DelayExpiredSince(nExecutionDelayMS*10*1000, dwTime))
				{	// Time out
					lpWriteVerfied[0] = false;
					return false;
				}


				cPort.Resuscitate();
				// Each read overwrites index 0 of the same buffer, so only the first byte of each
				// read is examined. Other bytes are ignored.
				if(cPort.Read(aOutputData, 0x00) > 0)
				{
				// something has been read							 
					 if(aOutputData[0] == 0x55)
					 {
						lpWriteVerfied[0] = true;
						return true;
					 }

					  // Leaving the loop through this break returns true with lpWriteVerfied[0]
					  // false. The transfer itself completed, but the sector was not confirmed.
					  if(aOutputData[0] == 0x3C)
					  {
						  break;
					  }
				  }
			}


			lpWriteVerfied[0] = false;
			return true;
		}


		/// <summary>
		/// Sends a command frame (a 0x55 byte, five 0x7E, then hex characters) with an optional
		/// block of extended data. It then polls for a 15-byte reply window and puts its 32-bit
		/// data field in lpInputData[0]. It returns false on timeout or after 1100 scanned bytes
		/// without a valid reply.
		/// </summary>
		public Boolean TransferMessageToPIC18FxxxxOk(Int32 nOpcode, UInt32 nOutputData, Byte[] lpExtendedData, Int32 nExtendedDataOffset, Int32 nExtendedDataCount, UInt32[] lpInputData, Int32 nExecutionDelayMS)
		{
			Byte[] aOutputData = new Byte[10000];

			Int32 i,   nDelayMS,   nCheckSum,   nLen;
			Int64 dwTime;

			// Bytes 6..8 are fixed header nibbles. The existing comments name the first two.
			aOutputData[0] = 0x55;
			aOutputData[1] = 0x7E;
			aOutputData[2] = 0x7E;
			aOutputData[3] = 0x7E;
			aOutputData[4] = 0x7E;
			aOutputData[5] = 0x7E;
			aOutputData[6] = 0x0F;	// MSG_INFO  // 0x00 = no responce message, 0x0F = responce message
			aOutputData[7] = 0x0F;	// MSG_TIME_ulc
			aOutputData[8] = 0x01;	// class of addressed device
			// The opcode is stored raw and later hex-converted like the other nibbles. Only values
			// 0..15 therefore become a single hex character; 0x0C becomes 'C'.
			aOutputData[9] = (Byte)(nOpcode);
			// nOutputData is sent as eight nibbles, high first, at indices 10..17. 0x33010002
			// gives 3,3,0,1,0,0,0,2.
			aOutputData[10] = (Byte)((nOutputData >> 28) & 0x0F);
			aOutputData[11] = (Byte)((nOutputData >> 24) & 0x0F);
			aOutputData[12] = (Byte)((nOutputData >> 20) & 0x0F);
			aOutputData[13] = (Byte)((nOutputData >> 16) & 0x0F);
			aOutputData[14] = (Byte)((nOutputData >> 12) & 0x0F);
			aOutputData[15] = (Byte)((nOutputData >> 8) & 0x0F);
			aOutputData[16] = (Byte)((nOutputData >> 4) & 0x0F);
			aOutputData[17] = (Byte)((nOutputData >> 0) & 0x0F);
			// Sums nibble values (not characters) over 6..17 and sends the low 8 bits as two
			// nibbles. Opcode 1 with data 0: 15+15+1+1 = 32 = 0x20, sent as '2','0'.
			nCheckSum = 0;
			for(i = 6; i < 18; i++)
			{
			  nCheckSum += aOutputData[i];
			}
			aOutputData[18] = (Byte)((nCheckSum >> 4) & 0x0F);
			aOutputData[19] = (Byte)((nCheckSum >> 0) & 0x0F);
			// With no extended data, nExtendedDataCount and nExtendedDataOffset are ignored and
			// the frame ends with 0x0D at index 20, 21 bytes in all.
			if(lpExtendedData == null)
			{
			  nExtendedDataCount = 0;
			  aOutputData[20] = 0x0D;
			  nLen = 21;

			  nDelayMS = nExecutionDelayMS;
			}
			else
			{
			  // The extended block has its own checksum, restarted at zero and covering only its
			  // nibbles. Its low 8 bits follow the data, then 0x0D. 512 bytes give a length of
			  // 20+1024+3 = 1047.
			  nCheckSum = 0;
			  for(i = 0; i < nExtendedDataCount; i++)
			  {
			    aOutputData[20+2*i] = (Byte)((lpExtendedData[nExtendedDataOffset+i] >> 4) & 0x0F);
			    nCheckSum += aOutputData[20+2*i];
			    aOutputData[20+2*i+1] = (Byte)((lpExtendedData[nExtendedDataOffset+i] >> 0) & 0x0F);
			    nCheckSum += aOutputData[20+2*i+1];
			  }
			  aOutputData[20+2*nExtendedDataCount+0] = (Byte)((nCheckSum >> 4) & 0x0F);
			  aOutputData[20+2*nExtendedDataCount+1] = (Byte)((nCheckSum >> 0) & 0x0F);
			  aOutputData[20+2*nExtendedDataCount+2] = 0x0D;
			  nLen = 20+2*nExtendedDataCount+3;

			  nDelayMS = nExecutionDelayMS;
			}
			// Converts every index from 6 up to the one before the last. The final 0x0D stays raw,
			// and the leading 0x55 and 0x7E bytes are never touched.
			for(i = 6; i < nLen-1; i++)
			{
			  if(aOutputData[i] >= 10)
			    aOutputData[i] += 55;  //0x41-0xA
			  else
			    aOutputData[i] += 48;  //0x30
			}

			cPort.ClearQueues();

			cPort.Write(aOutputData,nLen);

			cPort.ClearQueues();

			// Read data is appended at nInputDataInIndex. nInputDataOutIndex walks behind it one
			// byte at a time, so each byte is checked once as a possible frame end.
			Int32 nInputDataOutIndex = 0;
			Int32 nInputDataInIndex = 0;

			dwTime = Timer.DateTimeNow();
			while (true)
			{
			// break message: loop until timeout
				if (Timer.DelayExpiredSince(nDelayMS*10*1000, dwTime))
				{	// Time out
					return false;
				}

			// send request to Sender thread to read from USB stack
				aOutputData[0] = 0x7C;
				cPort.Write(aOutputData, 0x01);

			// give Sender thread me time slot until this task is completed
				cPort.Resuscitate();

				// The code treats Read's return value as the number of bytes stored at the given
				// offset.
				nInputDataInIndex += cPort.Read(aOutputData, nInputDataInIndex);

			// extract answer messages from port read buffer
				while (nInputDataInIndex > nInputDataOutIndex)
				{
					// Scanning stops after 1100 bytes. The buffer is larger, but more input than
					// that is treated as failure.
					nInputDataOutIndex++;
					if(nInputDataOutIndex > 1100)
					  return false;

					// A 0x0D ends a candidate window. The window body is the 14 bytes before it,
					// starting at nInputDataOutIndex-15. The >17 guard keeps index base-2 at 1 or
					// above.
					if((aOutputData[nInputDataOutIndex-1] == 0x0D) & (nInputDataOutIndex > 17))
					{
						Int32 k;

						// A body is accepted only if its fourth character is '0' and the two bytes
						// just before it are 0x7E.
						if(((aOutputData[nInputDataOutIndex-15+3] == 0x30)) && (aOutputData[nInputDataOutIndex-15-1] == 0x7E) && (aOutputData[nInputDataOutIndex-15-2] == 0x7E))
						{
						  // Turns the 14 hex characters back into nibble values in place. 'B'
						  // becomes 11 and '7' becomes 7.
						  for(k = nInputDataOutIndex-15; k < nInputDataOutIndex-15+14; k++)
						  {
						    if(aOutputData[k] >= 'A')
						      aOutputData[k] = (Byte)(aOutputData[k] - 'A' + 10);
						    else
						      aOutputData[k] = (Byte)(aOutputData[k] - '0');
						  }
						  // Sums 12 nibbles, at most 12*15 = 180, and compares the total with the
						  // two checksum nibbles read as one byte. The full sum always fits in
						  // that byte.
						  nCheckSum = 0;
						  for(k = nInputDataOutIndex-15; k < nInputDataOutIndex-15+12; k++)
						  {
						    nCheckSum += aOutputData[k];
						  }
						  if(nCheckSum == ((aOutputData[nInputDataOutIndex-15+12] << 4)+(aOutputData[nInputDataOutIndex-15+13] << 0)))
						  {	// Success
						    // Nibbles 4..11 of the body become the 32-bit result, high first.
						    // Nibbles 1,2,3,4,5,6,7,8 give 0x12345678.
						    lpInputData[0] = ((UInt32)(aOutputData[nInputDataOutIndex-15+ 4] << 28) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 5] << 24) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 6] << 20) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 7] << 16) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 8] << 12) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 9] << 8) + (UInt32)(aOutputData[nInputDataOutIndex-15+10] << 4) + (UInt32)(aOutputData[nInputDataOutIndex-15+11] << 0));
						    return true;
						  }
						}
					}
				}
			}

		}  // TransferMessageToPIC18FxxxxOk



		/// <summary>
		/// Sends a 21-byte command frame that starts with six 0x7E and has header nibbles 0,0,1,
		/// then reads a 15-byte reply window as TransferMessageToPIC18FxxxxOk does. No extended
		/// data is sent, no 0x7C poll byte is written while waiting, and the queues are not cleared
		/// after the write.
		/// </summary>
		public Boolean TransferMessageToWelroNia(Int32 nOpcode, UInt32 nOutputData, UInt32[] lpInputData)
		{
			Byte[] aOutputData = new Byte[10000];

			aOutputData[0] = 0x7E;
			aOutputData[1] = 0x7E;
			aOutputData[2] = 0x7E;
			aOutputData[3] = 0x7E;
			aOutputData[4] = 0x7E;
			aOutputData[5] = 0x7E;
			aOutputData[6] = 0x00;	// MSG_INFO  // 0x00 = no responce message, 0x0F = responce message
			aOutputData[7] = 0x00;	// MSG_TIME_ulc
			aOutputData[8] = 0x01;	// class of addressed device
			aOutputData[9] = (Byte)(nOpcode);
			aOutputData[10] = (Byte)((nOutputData >> 28) & 0x0F);
			aOutputData[11] = (Byte)((nOutputData >> 24) & 0x0F);
			aOutputData[12] = (Byte)((nOutputData >> 20) & 0x0F);
			aOutputData[13] = (Byte)((nOutputData >> 16) & 0x0F);
			aOutputData[14] = (Byte)((nOutputData >> 12) & 0x0F);
			aOutputData[15] = (Byte)((nOutputData >> 8) & 0x0F);
			aOutputData[16] = (Byte)((nOutputData >> 4) & 0x0F);
			aOutputData[17] = (Byte)((nOutputData >> 0) & 0x0F);
			Int32 i;
			int nCheckSum = 0;
			// Same checksum rule as the PIC18 frame: nibble values over 6..17, with the low 8 bits
			// sent.
			for(i = 6; i < 18; i++)
			{
				nCheckSum += aOutputData[i];
			}
			aOutputData[18] = (Byte)((nCheckSum >> 4) & 0x0F);
			aOutputData[19] = (Byte)((nCheckSum >> 0) & 0x0F);
			aOutputData[20] = 0x0D;

			Int32 nLen = 21;

		for(i = 6; i < nLen-1; i++)
		{
		  if(aOutputData[i] >= 10)
			aOutputData[i] += 55;  //0x41-0xA
		  else
			aOutputData[i] += 48;  //0x30
		}

			cPort.ClearQueues();

			cPort.Write(aOutputData,nLen);

			Int32 nInputDataOutIndex = 0;
			Int32 nInputDataInIndex = 0;

			// This wait limit and the 390-byte scan limit below are also used by
			// TransferMessageToWelroNiaExtFrame and BlueSYSTEM_Querry.
			Int64 dwTime = Timer.DateTimeNow();
			while (true)
			{
			// break message: loop until timeout
				if (Timer.DelayExpiredSince(800*1000, dwTime))
				{	// Time out
					return false;
				}

			// give Sender thread me time slot until this task is completed
				cPort.Resuscitate();

				nInputDataInIndex += cPort.Read(aOutputData, nInputDataInIndex);

			// extract answer messages from port read buffer
				while (nInputDataInIndex > nInputDataOutIndex)
				{
					nInputDataOutIndex++;
					if(nInputDataOutIndex > 390)
					  return false;

					if((aOutputData[nInputDataOutIndex-1] == 0x0D) & (nInputDataOutIndex > 17))
					{
						Int32 k;

						if(((aOutputData[nInputDataOutIndex-15+3] == 0x30)) && (aOutputData[nInputDataOutIndex-15-1] == 0x7E) && (aOutputData[nInputDataOutIndex-15-2] == 0x7E))
						{
						  for(k = nInputDataOutIndex-15; k < nInputDataOutIndex-15+14; k++)
						  {
						    if(aOutputData[k] >= 'A')
						      aOutputData[k] = (Byte)(aOutputData[k] - 'A' + 10);
						    else
						      aOutputData[k] = (Byte)(aOutputData[k] - '0');
						  }
						  nCheckSum = 0;
						  for(k = nInputDataOutIndex-15; k < nInputDataOutIndex-15+12; k++)
						  {
						    nCheckSum += aOutputData[k];
						  }
						  if(nCheckSum == ((aOutputData[nInputDataOutIndex-15+12] << 4)+(aOutputData[nInputDataOutIndex-15+13] << 0)))
						  {	// Success
						    lpInputData[0] = ((UInt32)(aOutputData[nInputDataOutIndex-15+ 4] << 28) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 5] << 24) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 6] << 20) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 7] << 16) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 8] << 12) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 9] << 8) + (UInt32)(aOutputData[nInputDataOutIndex-15+10] << 4) + (UInt32)(aOutputData[nInputDataOutIndex-15+11] << 0));
						    return true;
						  }
						}
					}
				}
			}

		}  // TransferMessageToWelroNia



		/// <summary>
		/// Sends an extended frame that also carries a message number, source, time and info field.
		/// It reads back a 25-byte reply window and returns those four fields plus the 32-bit data.
		/// TransferMessage and TransferMessageToBlueSYSTEM_2009 use the message number to match a
		/// reply to the request it answers.
		/// </summary>
		public Boolean TransferMessageToWelroNiaExtFrame(Int32 nMsgNr, Int32 nMsgSrc, Int32 nMsgTime, Int32 nMsgInfo, Int32 nOpcode, UInt32 nOutputData, Int32[] lpMsgNr, Int32[] lpMsgSrc, Int32[] lpMsgTime, Int32[] lpMsgInfo, UInt32[] lpInputData)
		{
			Byte[] aOutputData = new Byte[10000];

			aOutputData[0] = 0x7E;
			aOutputData[1] = 0x7E;
			aOutputData[2] = 0x7E;
			aOutputData[3] = 0x7E;
			aOutputData[4] = 0x7E;
			aOutputData[5] = 0x7E;
			// Fields are packed as nibbles, high first: number and source as two each, time as
			// four, info as two. Then come three fixed nibbles, the opcode and eight data nibbles.
			aOutputData[6] = (Byte)((nMsgNr >> 4) & 0x0F);
			aOutputData[7] = (Byte)((nMsgNr >> 0) & 0x0F);
			aOutputData[8] = (Byte)((nMsgSrc >> 4) & 0x0F);
			aOutputData[9] = (Byte)((nMsgSrc >> 0) & 0x0F);
			aOutputData[10] = (Byte)((nMsgTime >> 12) & 0x0F);
			aOutputData[11] = (Byte)((nMsgTime >> 8) & 0x0F);
			aOutputData[12] = (Byte)((nMsgTime >> 4) & 0x0F);
			aOutputData[13] = (Byte)((nMsgTime >> 0) & 0x0F);
			aOutputData[14] = (Byte)((nMsgInfo >> 4) & 0x0F);
			aOutputData[15] = (Byte)((nMsgInfo >> 0) & 0x0F);
			aOutputData[16] = 0x0F;
			aOutputData[17] = 0x0F;
			aOutputData[18] = 0x01;
			aOutputData[19] = (Byte)(nOpcode);
			aOutputData[20] = (Byte)((nOutputData >> 28) & 0x0F);
			aOutputData[21] = (Byte)((nOutputData >> 24) & 0x0F);
			aOutputData[22] = (Byte)((nOutputData >> 20) & 0x0F);
			aOutputData[23] = (Byte)((nOutputData >> 16) & 0x0F);
			aOutputData[24] = (Byte)((nOutputData >> 12) & 0x0F);
			aOutputData[25] = (Byte)((nOutputData >> 8) & 0x0F);
			aOutputData[26] = (Byte)((nOutputData >> 4) & 0x0F);
			aOutputData[27] = (Byte)((nOutputData >> 0) & 0x0F);
			Int32 i;
			int nCheckSum = 0;
			// The checksum covers 22 nibbles, and their sum can reach 330. Only its low 8 bits are
			// sent.
			for(i = 6; i < 28; i++)
			{
				nCheckSum += aOutputData[i];
			}
			aOutputData[28] = (Byte)((nCheckSum >> 4) & 0x0F);
			aOutputData[29] = (Byte)((nCheckSum >> 0) & 0x0F);
			aOutputData[30] = 0x0D;

			Int32 nLen = 31;

		// Hex conversion runs before the tail bytes are appended, so the 0x35 run and the final
		// 0x55 go out as raw bytes.
		for(i = 6; i < nLen-1; i++)
		{
		  if(aOutputData[i] >= 10)
			aOutputData[i] += 55;  //0x41-0xA
		  else
			aOutputData[i] += 48;  //0x30
		}



		  // Appends 34 bytes of 0x35 (indices 31..64) and a 0x55 at 65, making the frame 66 bytes.
		  aOutputData[31] = 0x35;
		  aOutputData[32] = 0x35;
		  aOutputData[33] = 0x35;
		  aOutputData[34] = 0x35;
		  aOutputData[35] = 0x35;
		  aOutputData[36] = 0x35;
		  aOutputData[37] = 0x35;
		  aOutputData[38] = 0x35;
		  aOutputData[39] = 0x35;
		  aOutputData[40] = 0x35;
		  aOutputData[41] = 0x35;
		  aOutputData[42] = 0x35;
		  aOutputData[43] = 0x35;
		  aOutputData[44] = 0x35;
		  aOutputData[45] = 0x35;
		  aOutputData[46] = 0x35;
		  aOutputData[47] = 0x35;
		  aOutputData[48] = 0x35;
		  aOutputData[49] = 0x35;
		  aOutputData[50] = 0x35;
		  aOutputData[51] = 0x35;
		  aOutputData[52] = 0x35;
		  aOutputData[53] = 0x35;
		  aOutputData[54] = 0x35;
		  aOutputData[55] = 0x35;
		  aOutputData[56] = 0x35;
		  aOutputData[57] = 0x35;
		  aOutputData[58] = 0x35;
		  aOutputData[59] = 0x35;
		  aOutputData[60] = 0x35;
		  aOutputData[61] = 0x35;
		  aOutputData[62] = 0x35;
		  aOutputData[63] = 0x35;
		  aOutputData[64] = 0x35;

		  aOutputData[65] = 0x55;


		  nLen = 66;


			cPort.ClearQueues();

			cPort.Write(aOutputData,nLen);

			Int32 nInputDataOutIndex = 0;
			Int32 nInputDataInIndex = 0;

			Int64 dwTime = Timer.DateTimeNow();
			while (true)
			{
			// break message: loop until timeout
				if (Timer.DelayExpiredSince(800*1000, dwTime))
				{	// Time out
					return false;
				}

			// give Sender thread me time slot until this task is completed
				cPort.Resuscitate();

				nInputDataInIndex += cPort.Read(aOutputData, nInputDataInIndex);

			// extract answer messages from port read buffer
				while (nInputDataInIndex > nInputDataOutIndex)
				{
					nInputDataOutIndex++;
					if(nInputDataOutIndex > 390)
					  return false;

					// The reply window is 24 hex characters followed by 0x0D, starting at base =
					// nInputDataOutIndex-25. The >27 guard keeps base-2 non-negative.
					if((aOutputData[nInputDataOutIndex-1] == 0x0D) & (nInputDataOutIndex > 27))
					{
						Int32 k;

						// Body character 13 must be '0', and two 0x7E bytes must come just before
						// the body.
						if(((aOutputData[nInputDataOutIndex-25+13] == 0x30)) && (aOutputData[nInputDataOutIndex-25-1] == 0x7E) && (aOutputData[nInputDataOutIndex-25-2] == 0x7E))
						{
						  for(k = nInputDataOutIndex-25; k < nInputDataOutIndex-25+24; k++)
						  {
						    if(aOutputData[k] >= 'A')
						      aOutputData[k] = (Byte)(aOutputData[k] - 'A' + 10);
						    else
						      aOutputData[k] = (Byte)(aOutputData[k] - '0');
						  }
						  nCheckSum = 0;
						  // The received checksum is compared with the full sum of nibbles 0..21,
						  // not with its low 8 bits.
						  for(k = nInputDataOutIndex-25; k < nInputDataOutIndex-25+22; k++)
						  {
						    nCheckSum += aOutputData[k];
						  }
						  if(nCheckSum == ((aOutputData[nInputDataOutIndex-25+22] << 4)+(aOutputData[nInputDataOutIndex-25+23] << 0)))
						  {	// Success
						    // The data field comes from nibbles 14..21, high first.
						    lpInputData[0] = ((UInt32)(aOutputData[nInputDataOutIndex-25+14] << 28) + (UInt32)(aOutputData[nInputDataOutIndex-25+15] << 24) + (UInt32)(aOutputData[nInputDataOutIndex-25+16] << 20) + (UInt32)(aOutputData[nInputDataOutIndex-25+17] << 16) + (UInt32)(aOutputData[nInputDataOutIndex-25+18] << 12) + (UInt32)(aOutputData[nInputDataOutIndex-25+19] << 8) + (UInt32)(aOutputData[nInputDataOutIndex-25+20] << 4) + (UInt32)(aOutputData[nInputDataOutIndex-25+21] << 0));

						    // Reply fields come from fixed nibble positions: number from 0-1,
						    // source from 3-4, time from 5-8 and info from 9-10.
						    lpMsgNr[0] = ((aOutputData[nInputDataOutIndex-25+0] << 4) + (aOutputData[nInputDataOutIndex-25+1] << 0));
						    lpMsgSrc[0] = ((aOutputData[nInputDataOutIndex-25+3] << 4) + (aOutputData[nInputDataOutIndex-25+4] << 0));
						    lpMsgTime[0] = ((aOutputData[nInputDataOutIndex-25+5] << 12) + (aOutputData[nInputDataOutIndex-25+6] << 8) + (aOutputData[nInputDataOutIndex-25+7] << 4) + (aOutputData[nInputDataOutIndex-25+8] << 0));
						    lpMsgInfo[0] = ((aOutputData[nInputDataOutIndex-25+9] << 4) + (aOutputData[nInputDataOutIndex-25+10] << 0));
						    return true;
						  }
						}
					}
				}
			}

		}  // TransferMessageToWelroNiaExtFrame



		/// <summary>
		/// Sends a frame behind a 0x51 byte and fifteen 0x7E, followed by 200 more 0x7E. It reads
		/// the 15-byte reply window used by the PIC18 transfer. It waits longer than the WelroNia
		/// transfers: 2500*1000 against 800*1000.
		/// </summary>
		public Boolean TransferMessageToLegacyDeviceOrMinilevelThroughLM2000(Int32 nOpcode, UInt32 nOutputData, UInt32[] lpInputData)
		{
			Byte[] aOutputData = new Byte[10000];

			aOutputData[0] = 0x51;
			aOutputData[1] = 0x55;		// ClasAdr "U" is answered
			aOutputData[2] = 0x7E;
			aOutputData[3] = 0x7E;
			aOutputData[4] = 0x7E;
			aOutputData[5] = 0x7E;
			aOutputData[6] = 0x7E;
			aOutputData[7] = 0x7E;
			aOutputData[8] = 0x7E;
			aOutputData[9] = 0x7E;
			aOutputData[10] = 0x7E;
			aOutputData[11] = 0x7E;
			aOutputData[12] = 0x7E;
			aOutputData[13] = 0x7E;
			aOutputData[14] = 0x7E;
			aOutputData[15] = 0x7E;
			aOutputData[16] = 0x7E;
			aOutputData[17] = 0x0F;
			aOutputData[18] = 0x0F;
			aOutputData[19] = 0x01;
			aOutputData[20] = (Byte)(nOpcode);
			aOutputData[21] = (Byte)((nOutputData >> 28) & 0x0F);
			aOutputData[22] = (Byte)((nOutputData >> 24) & 0x0F);
			aOutputData[23] = (Byte)((nOutputData >> 20) & 0x0F);
			aOutputData[24] = (Byte)((nOutputData >> 16) & 0x0F);
			aOutputData[25] = (Byte)((nOutputData >> 12) & 0x0F);
			aOutputData[26] = (Byte)((nOutputData >> 8) & 0x0F);
			aOutputData[27] = (Byte)((nOutputData >> 4) & 0x0F);
			aOutputData[28] = (Byte)((nOutputData >> 0) & 0x0F);
			Int32 i;
			int nCheckSum = 0;
			// The hex header starts at index 17 here because of the longer lead. The checksum
			// covers nibbles 17..28 and is sent at 29-30.
			for(i = 17; i < 29; i++)
			{
				nCheckSum += aOutputData[i];
			}
			aOutputData[29] = (Byte)((nCheckSum >> 4) & 0x0F);
			aOutputData[30] = (Byte)((nCheckSum >> 0) & 0x0F);
			aOutputData[31] = 0x0D;

			Int32 nLen = 32;

		for(i = 17; i < nLen-1; i++)
		{
		  if(aOutputData[i] >= 10)
			aOutputData[i] += 55;  //0x41-0xA
		  else
			aOutputData[i] += 48;  //0x30
		}



		  // Adds 200 bytes of 0x7E after the 0x0D, for a total length of 32+200 = 232. These bytes
		  // are appended after conversion and are sent raw.
		  for(i = 0; i < 200; i++)
		  {
			aOutputData[nLen] = 0x7E;
			nLen += 1;
		  }


		  // will wait so many ms for slave,
		 //  must be large enough for slave to response before master speeds up with the 200 "~" transmission
		Int64 dwTime = Timer.DateTimeNow();
			// The time limit is counted from before ClearQueues and Write, so the time spent
			// writing the 232 bytes counts against it.
			cPort.ClearQueues();

			cPort.Write(aOutputData,nLen);

			Int32 nInputDataOutIndex = 0;
			Int32 nInputDataInIndex = 0;

			while (true)
			{
			// break message: loop until timeout
				if (Timer.DelayExpiredSince(2500*1000, dwTime))
				{	// Time out
					return false;
				}

			// give Sender thread me time slot until this task is completed
				cPort.Resuscitate();

				nInputDataInIndex += cPort.Read(aOutputData, nInputDataInIndex);

			// extract answer messages from port read buffer
				while (nInputDataInIndex > nInputDataOutIndex)
				{
					nInputDataOutIndex++;
					if(nInputDataOutIndex > 390)
					  return false;

					if((aOutputData[nInputDataOutIndex-1] == 0x0D) & (nInputDataOutIndex > 17))
					{
						Int32 k;

						// Reply check, decoding and checksum are the same as in
						// TransferMessageToPIC18FxxxxOk: a '0' at body index 3, two 0x7E before
						// the body, and nibbles 4..11 as data.
						if(((aOutputData[nInputDataOutIndex-15+3] == 0x30)) && (aOutputData[nInputDataOutIndex-15-1] == 0x7E) && (aOutputData[nInputDataOutIndex-15-2] == 0x7E))
						{
						  for(k = nInputDataOutIndex-15; k < nInputDataOutIndex-15+14; k++)
						  {
						    if(aOutputData[k] >= 'A')
						      aOutputData[k] = (Byte)(aOutputData[k] - 'A' + 10);
						    else
						      aOutputData[k] = (Byte)(aOutputData[k] - '0');
						  }
						  nCheckSum = 0;
						  for(k = nInputDataOutIndex-15; k < nInputDataOutIndex-15+12; k++)
						  {
						    nCheckSum += aOutputData[k];
						  }
						  if(nCheckSum == ((aOutputData[nInputDataOutIndex-15+12] << 4)+(aOutputData[nInputDataOutIndex-15+13] << 0)))
						  {	// Success
						    lpInputData[0] = ((UInt32)(aOutputData[nInputDataOutIndex-15+ 4] << 28) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 5] << 24) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 6] << 20) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 7] << 16) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 8] << 12) + (UInt32)(aOutputData[nInputDataOutIndex-15+ 9] << 8) + (UInt32)(aOutputData[nInputDataOutIndex-15+10] << 4) + (UInt32)(aOutputData[nInputDataOutIndex-15+11] << 0));
						    return true;
						  }
						}
					}
				}
			}

		}  // TransferMessageToLegacyDeviceOrMinilevelThroughLM2000



		/// <summary>
		/// Same layout and timing as the LM2000 transfer, except that byte 0 is 0x7E instead of
		/// 0x51, byte 1 is 0x7E instead of 0x55, and header nibble 18 is 0x0E.
		/// </summary>
		public Boolean TransferMessageToMultiTC(Int32 nOpcode, UInt32 nOutputData, UInt32[] lpInputData)
		{
			Byte[] aOutputData = new Byte[10000];

			aOutputData[0] = 0x7E;
			aOutputData[1] = 0x7E;
			aOutputData[2] = 0x7E;
			aOutputData[3] = 0x7E;
			aOutputData[4] = 0x7E;
			aOutputData[5] = 0x7E;
			aOutputData[6] = 0x7E;
			aOutputData[7] = 0x7E;
			aOutputData[8] = 0x7E;
			aOutputData[9] = 0x7E;
			aOutputData[10] = 0x7E;
			aOutputData[11] = 0x7E;
			aOutputData[12] = 0x7E;
			aOutputData[13] = 0x7E;
			aOutputData[14] = 0x7E;
			aOutputData[15] = 0x7E;
			aOutputData[16] = 0x7E;
			aOutputData[17] = 0x0F;
			aOutputData[18] = 0x0E;   // response class "d" is answered
			aOutputData[19] = 0x01;
			aOutputData[20] = (Byte)(nOpcode);
			aOutputData[21] = (Byte)((nOutputData >> 28) & 0x0F);
			aOutputData[22] = (Byte)((nOutputData >> 24) & 0x0F);
			aOutputData[23] = (Byte)((nOutputData >> 20) & 0x0F);
			aOutputData[24] = (Byte)((nOutputData >> 16) & 0x0F);
			aOutputData[25] = (Byte)((nOutputData >> 12) & 0x0F);
			aOutputData[26] = (Byte)((nOutputData >> 8) & 0x0F);
			aOutputData[27] = (Byte)((nOutputData >> 4) & 0x0F);
			aOutputData[28] = (Byte)((nOutputData >> 0) & 0x0F);
			Int32 i;
			int nCheckSum = 0;
			for(i = 17; i < 29; i++)
			{
				nCheckSum += aOutputData[i];
			}
			aOutputData[29] = (Byte)((nCheckSum >> 4) & 0x0F);
			aOutputData[30] = (Byte)((nCheckSum >> 0) & 0x0F);
			aOutputData[31] = 0x0D;

			Int32 nLen = 32;

		for(i = 17; i < nLen-1; i++)
		{
		  if(aOutputData[i] >= 10)
			aOutputData[i] += 55;  //0x41-0xA
		  else
			aOutputData[i] += 48;  //0x30
		}



		  for(i = 0; i < 200; i++)
		  {
			aOutputData[nLen] = 0x7E;
			nLen += 1;
		  }


		  // will wait so many ms for slave,
		 //  must be large enough for slave to response before master speeds up with the 200 "~" transmission
		Int64 dwTime = Timer.DateTimeNow();
			cPort.ClearQueues();

			cPort.Write(aOutputData,nLen);

			Int32 nInputDataOutIndex = 0;
			Int32 nInputDataInIndex = 0;

			while (true)
			{
			// break message: loop until timeout
				if (Timer.DelayExpiredSince(2500*1000, dwTime))
				{	// Time out
					return false;
				}

			// give Sender thread me time slot until this task is completed
				cPort.Resuscitate();

				nInputDataInIndex += cPort.Read(aOutputData, nInputDataInIndex);

			// extract answer messages from port read buffer
				while (nInputDataInIndex > nInputDataOutIndex)
				{
					nInputDataOutIndex++;
					if(nInputDataOutIndex > 390)
					  return false;

					if((aOutputData[nInputDataOutIndex-1] == 0x0D) & (nInputDataOutIndex > 17))
					{
						Int32 k;

						if(((aOutputData[nInputDataOutIndex-15+3] == 0x30)) && (aOutputData[nInputDataOutIndex-15-1] == 0x7E) && (aOutputData[nInputDataOutIndex-15-2] == 0x7E))
						{
						  for(k = nInputDataOutIndex-15; k < nInputDataOutIndex-15+14; k++)
						  {
						    if(aOutputData[k] >= 'A')
						      aOutputData[k] = (Byte)(aOutputData[k] - 'A' + 10);
						    else
						      aOutputData[k] = (Byte)(aOutputData[k] - '0');
						  }
						  nCheckSum = 0;
						  for(k = nInputDataOutIndex-15; k < nInputDataOutIndex-15+12; k++)
						  {
						    nCheckSum += aOutputData[k];
						  }
						  if(nCheckSum == ((aOutputData[nInputDataOutIndex-15+12] << 4)+(aOutputData[nInputDataOutIndex-15+13] << 0)))
						  {	// Success
						    // Each byte is cast to UInt32 before shifting. The resulting value
						    // matches the other transfers' decoding for nibbles 0..15.
						    lpInputData[0] = (((UInt32)aOutputData[nInputDataOutIndex-15+ 4] << 28) + ((UInt32)aOutputData[nInputDataOutIndex-15+ 5] << 24) + ((UInt32)aOutputData[nInputDataOutIndex-15+ 6] << 20) + ((UInt32)aOutputData[nInputDataOutIndex-15+ 7] << 16) + ((UInt32)aOutputData[nInputDataOutIndex-15+ 8] << 12) + ((UInt32)aOutputData[nInputDataOutIndex-15+ 9] << 8) + ((UInt32)aOutputData[nInputDataOutIndex-15+10] << 4) + ((UInt32)aOutputData[nInputDataOutIndex-15+11] << 0));
						    return true;
						  }
						}
					}
				}
			}

		}  // TransferMessageToMultiTC



		/// <summary>
		/// Two-step exchange. First the real request goes out with message number 1, and its result
		/// is ignored. Then up to five follow-up requests are sent, and the exchange succeeds only
		/// when a reply echoes message number 1. lpInputData[0] then holds the data from that
		/// reply.
		/// </summary>
		public Boolean TransferMessageToBlueSYSTEM_2009(Int32 nOpcode, UInt32 nOutputData, UInt32[] lpInputData)
		{

			Int32[] nMsgNr = new Int32[1];
			Int32[] nMsgSrc = new Int32[1];
			Int32[] nMsgTime = new Int32[1];
			Int32[] nMsgInfo = new Int32[1];

		  // The return value is not checked. Only a later reply that carries message number 1
		  // counts as success.
		  TransferMessageToWelroNiaExtFrame(1, 0, 0, 0, nOpcode, nOutputData, nMsgNr, nMsgSrc, nMsgTime, nMsgInfo, lpInputData);


		  Int32 nWorkMsgNr = 1;

		  // Follow-ups use numbers 1+1+(5-r): 2 when r is 5, up to 6 when r is 1. Each sends
		  // opcode 1 with data 0x55AA55AA.
		  for(Int32 r = 5; r > 0; r--)
		  {
			  if(TransferMessageToWelroNiaExtFrame(nWorkMsgNr+1+(5-r), 0, 0, 0,  1, 0x55AA55AA,  nMsgNr, nMsgSrc, nMsgTime, nMsgInfo, lpInputData))
			  {
				// A reply that arrives but carries another number does not end the loop; the next
				// follow-up is sent. After five unmatched or failed follow-ups the method returns
				// false.
				if(nWorkMsgNr == nMsgNr[0])  //ok == return
				  return true;
			  }
		  }
		  return false;

		}



		/// <summary>
		/// Uses the short frame without message numbers. ReadDeviceSerialNr and WriteDeviceSerialNr
		/// try it after the 2009 exchange fails.
		/// </summary>
		public Boolean TransferMessageToBlueSYSTEM_2005(Int32 nOpcode, UInt32 nOutputData, UInt32[] lpInputData)
		{
		  return TransferMessageToWelroNia(nOpcode, nOutputData, lpInputData);
		}



		/// <summary>
		/// Chooses between the same numbered-reply exchange as TransferMessageToBlueSYSTEM_2009
		/// (fExtFrame true) and a single TransferMessageToWelroNia.
		/// </summary>
		public Boolean TransferMessage(Boolean fExtFrame, Int32 nOpcode, UInt32 nOutputData, UInt32[] lpInputData)
		{
			Int32[] nMsgNr = new Int32[1];
			Int32[] nMsgSrc = new Int32[1];
			Int32[] nMsgTime = new Int32[1];
			Int32[] nMsgInfo = new Int32[1];

		  if(fExtFrame != false)
		  {
			TransferMessageToWelroNiaExtFrame(1, 0, 0, 0, nOpcode, nOutputData, nMsgNr, nMsgSrc, nMsgTime, nMsgInfo, lpInputData);

			Int32 nWorkMsgNr = 1;
			Int32 r;

			for(r = 5; r > 0; r--)
			{
			  if(TransferMessageToWelroNiaExtFrame(nWorkMsgNr+1+(5-r), 0, 0, 0,  1, 0x55AA55AA,  nMsgNr, nMsgSrc, nMsgTime, nMsgInfo, lpInputData))
			  {
				if(nWorkMsgNr == nMsgNr[0])  //ok == return
				  return true;
			  }
			}
			return false;
		  }
		  else return TransferMessageToWelroNia(nOpcode, nOutputData, lpInputData);
		}



		/// <summary>
		/// Sends the single byte 0x51 and waits for a 14-byte reply that starts with 'C' and ends
		/// with 0x0D. A valid reply fills eDeviceName, eDeviceBrand, eDeviceType and nBuildNumber
		/// directly. No other method in this class sets eDeviceType from device data in this way.
		/// </summary>
		public Boolean BlueSYSTEM_Querry()
		{
			Byte[] aOutputData = new Byte[10000];

			aOutputData[0] = 0x51;
			cPort.ClearQueues();

			cPort.Write(aOutputData,1);

			Int32 nInputDataOutIndex = 0;
			Int32 nInputDataInIndex = 0;

			Int64 dwTime = Timer.DateTimeNow();
			while (true)
			{
			// break message: loop until timeout
				if (Timer.DelayExpiredSince(800*1000, dwTime))
				{	// Time out
					return false;
				}

			// give Sender thread me time slot until this task is completed
				cPort.Resuscitate();

				nInputDataInIndex += cPort.Read(aOutputData, nInputDataInIndex);


			// extract answer messages from port read buffer
				while (nInputDataInIndex > nInputDataOutIndex)
				{
					nInputDataOutIndex++;
					if(nInputDataOutIndex > 390)
					  return false;

					// The window is the 14 bytes ending at the 0x0D, starting at base =
					// nInputDataOutIndex-14. The >=14 guard keeps base at 0 or above. Unlike the
					// framed replies, no 0x7E check is made.
					if((aOutputData[nInputDataOutIndex-1] == 0x0D) & (nInputDataOutIndex >= 14))
					{
						Int32 k;

						if(aOutputData[nInputDataOutIndex-14+0] == 0x43)
						{
							// The leading 'C' is decoded too, becoming 12, and is included in the
							// checksum below.
							for(k = nInputDataOutIndex-14; k < nInputDataOutIndex-14+13; k++)
							{
							  if(aOutputData[k] >= 'A')
								aOutputData[k] = (Byte)(aOutputData[k] - 'A' + 10);
							  else
								aOutputData[k] = (Byte)(aOutputData[k] - '0');
							}
							Int32 nCheckSum;
							nCheckSum = 0;
							// Nibbles 0..10 are summed and compared with nibbles 11..12.
							for(k = nInputDataOutIndex-14; k < nInputDataOutIndex-14+11; k++)
							{
							  nCheckSum += aOutputData[k];
							}
							if(nCheckSum == ((aOutputData[nInputDataOutIndex-14+11] << 4)+(aOutputData[nInputDataOutIndex-14+12] << 0)))
							{	// Success
								// Layout: nibbles 1-2 name, 3 brand, 4 type, 5-7 a 12-bit build
								// number. Nibbles 0x0,0xC,0x5 give a build of 197.
								nBuildNumber = ((aOutputData[nInputDataOutIndex-14+5] << 8) + (aOutputData[nInputDataOutIndex-14+6] << 4) + (aOutputData[nInputDataOutIndex-14+7] << 0));
								eDeviceType = (DeviceType)(aOutputData[nInputDataOutIndex-14+4]);
								eDeviceBrand = (DeviceBrand)(aOutputData[nInputDataOutIndex-14+3]);
								eDeviceName = (DeviceName)((aOutputData[nInputDataOutIndex-14+1] << 4) + (aOutputData[nInputDataOutIndex-14+2] << 0));

								return true;
							}
						}
					}
				}
			}

		}  // BlueSYSTEM_Querry



		/// <summary>
		/// Maps a build number to a brand through a fixed table. Build numbers not listed give
		/// DeviceBrand.Unknown. The locals hide the fields of the same names, so no device state
		/// changes here and only the brand is returned.
		/// </summary>
		public DeviceBrand DeviceBrandFromBuildNumber(Int32 nBuildNumber)
		{
			DeviceBrand eDeviceBrand = DeviceBrand.Unknown;
			DeviceName eDeviceName = DeviceName.Unknown;
			switch(nBuildNumber)
			{
		  case 0x0098: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueMETER; break;      // 152
		  case 0x0099: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 153
		  case 0x009A: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueMETER; break;      // 154
		  case 0x009B: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 155
		  case 0x009C: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueMETER; break;      // 156
		  case 0x009D: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 157
		  case 0x009F: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueMETER; break;      // 159
		  case 0x00A0: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 160

		  case 0x00A5: eDeviceBrand = DeviceBrand.Basic; eDeviceName = DeviceName.BlueLEVEL; break;      // 165
		  case 0x00A6: eDeviceBrand = DeviceBrand.Basic; eDeviceName = DeviceName.BlueMETER; break;      // 166
		  case 0x00A7: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 167
		  case 0x00A8: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 168
		  case 0x00A9: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueMETER; break;      // 169
		  case 0x00AA: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueMETER; break;      // 170
		  case 0x00AB: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueTC; break;      // 171

		  case 0x00B0: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 176
		  case 0x00B1: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 177
		  case 0x00B4: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueMETER; break;      // 180
		  case 0x00B5: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueTC; break;      // 181
		  case 0x00B6: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 182
  
		  case 0x00BA: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueMETER; break;      // 186
		  case 0x00BB: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 187
		  case 0x00BC: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueTC; break;      // 188
  
		  case 0x00C3: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueMETER; break;      // 195
		  case 0x00C4: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 196
		  case 0x00C5: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueTC; break;      // 197
		  case 0x00C8: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 200
		  case 0x00C9: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueLEVEL; break;      // 201
		  case 0x00CA: eDeviceBrand = DeviceBrand.Basic; eDeviceName = DeviceName.BlueLEVEL; break;      // 202
		  case 0x00CB: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueMETER; break;      // 203
		  case 0x00CC: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueMETER; break;      // 204
		  case 0x00CD: eDeviceBrand = DeviceBrand.Basic; eDeviceName = DeviceName.BlueMETER; break;      // 205
		  case 0x00CE: eDeviceBrand = DeviceBrand.Calsaria; eDeviceName = DeviceName.BlueTC; break;        // 206
			}
			eDeviceName.ToString();
			return(eDeviceBrand);
		}



		/// <summary>
		/// Sends opcode 0x0E with 0xAA41 in the upper half and the brand's low 4 bits in the lowest
		/// nibble. A brand of value 2 sends 0xAA410002. This uses only the numbered-reply exchange,
		/// with no short-frame fallback.
		/// </summary>
		public Boolean WriteDeviceBrand(DeviceBrand eDeviceBrand)
		{
			  UInt32[] aDataIn = new UInt32[1];


			if(TransferMessageToBlueSYSTEM_2009(0x0E, 0xAA410000 + ((UInt32)eDeviceBrand & 0xF), aDataIn))
			{
			  return true;
			}

		  return false;
		}


		public Boolean WriteDeviceSerialNr(Int32 nSerialNr19)
		{
			UInt32[] aDataIn = new UInt32[1];
			
			// The serial number is cut to 19 bits (at most 524287) and added below the 0xAAF
			// prefix. 123456 = 0x1E240 sends 0xAAF1E240. If the numbered exchange fails, the short
			// frame is tried.
			if (TransferMessageToBlueSYSTEM_2009(0x0E, 0xAAF00000 + (UInt32)(nSerialNr19 & 0x7FFFF), aDataIn))
			{
				return (true);
			}
			if (TransferMessageToBlueSYSTEM_2005(0x0E, 0xAAF00000 + (UInt32)(nSerialNr19 & 0x7FFFF), aDataIn))
			{
				return (true);
			}

			return (false);
		}


		public Boolean ReadDeviceSerialNr(Int32[] lpSerialNr19)
		{
			UInt32[] aDataIn = new UInt32[1];
			
			// Data 0 with opcode 0x0E reads the number back. Only the low 19 bits of the reply are
			// kept, and the short frame is tried second.
			if (TransferMessageToBlueSYSTEM_2009(0x0E, 0x00000000, aDataIn))
			{
				lpSerialNr19[0] = (Int32)(aDataIn[0]) & 0x7FFFF;
				return (true);
			}
			if (TransferMessageToBlueSYSTEM_2005(0x0E, 0x00000000, aDataIn))
			{
				lpSerialNr19[0] = (Int32)(aDataIn[0]) & 0x7FFFF;
				return (true);
			}

			return (false);
		}

		public Boolean WriteHasRadio(Boolean fHasRadio)
		{
			UInt32[] aDataIn = new UInt32[1];
			Int32 nTempHasRadio;
			if(fHasRadio == true)
			{
			  nTempHasRadio = 1;
			}
			else
			{
			  nTempHasRadio = 0;
			}
			// Sends 0xAA420001 for true and 0xAA420000 for false.
			if (TransferMessageToBlueSYSTEM_2009(0x0E, 0xAA420000 + (UInt32)nTempHasRadio, aDataIn))
			{
				return (true);
			}

			return (false);
		}

		public Boolean WriteRadioEnable(Boolean fRadioEnable)
		{
			UInt32[] aDataIn = new UInt32[1];
			UInt32 dwTempOn_Off;
			if(fRadioEnable == true)
			{
			  dwTempOn_Off = 0x00000001;
			}
			else
			{
			  dwTempOn_Off = 0x00000000;
			}
			// Sends 0xAA430001 to enable and 0xAA430000 to disable.
			if (TransferMessageToBlueSYSTEM_2009(0x0E, 0xAA430000 + dwTempOn_Off, aDataIn))
			{
				return (true);
			}

			return (false);
		}


		public Boolean WriteRadioOutputPowerLevel(Int32 nRadioOutputPowerLevel)
		{
			UInt32[] aDataIn = new UInt32[1];

			// The level is added unmasked to 0x00460000, so only levels up to 0xFFFF leave the
			// upper half unchanged.
			if (TransferMessageToBlueSYSTEM_2009(0x0E, 0x00460000 + (UInt32)nRadioOutputPowerLevel, aDataIn))
			{
				return (true);
			}

			return (false);
		}
		
		public Boolean ExecuteHardwareReset()
		{
			UInt32[] aDataIn = new UInt32[1];
			
			// Sends the fixed value 0x00480000 with opcode 0x0E. The reply data is ignored.
			if (TransferMessageToBlueSYSTEM_2009(0x0E, 0x00480000, aDataIn))
			{
				return (true);
			}

			return (false);
		}

		public Boolean SetDefaultValuesAndExecuteHardwareReset()
		{
			UInt32[] aDataIn = new UInt32[1];
			
			// Sends the fixed value 0x00490000 with opcode 0x0E. The reply data is ignored.
			if (TransferMessageToBlueSYSTEM_2009(0x0E, 0x00490000, aDataIn))
			{
				return (true);
			}

			return (false);
		}
		
		/// <summary>
		/// Succeeds only if BlueSYSTEM_Querry answers and one of up to five serial reads over the
		/// numbered exchange succeeds. The serial string is built from the 19-bit number and the
		/// eDeviceName set by the query.
		/// </summary>
		public Boolean ReadBuildNumber_Assuming_BlueSYSTEM_Querry()
		{
			UInt32[] aDataIn = new UInt32[1];
			Int32 k;
		
			if (BlueSYSTEM_Querry())
			{
				for(k = 0; k < 5; k++)
				{
					if (TransferMessageToBlueSYSTEM_2009(0x0E, 0x00000000, aDataIn))
					{
						cDeviceSerialNr = Convert.DeviceNameAndSerialNr19_to_SerialNr((Int32)(aDataIn[0]) & 0x7FFFF,eDeviceName);
						return (true);
					}
				}
				return false;
			}

			return false;
		}  // ReadBuildNumber_Assuming_BlueSYSTEM_Querry

		
		public Boolean ReadBuildNumber_Assuming_BlueSYSTEM_2009()
		{
			UInt32[] aDataIn = new UInt32[1];
			Int32 k;
		

			// Opcode 1 with data 0 returns the identity. Example reply 0x00C5000A: name = 0x00A
			// from the low 12 bits, build = 0x0C5 = 197 from bits 16..27, brand from the table
			// lookup.
			if (TransferMessageToBlueSYSTEM_2009(0x01, 0x00000000, aDataIn))
			{
			  eDeviceName = (DeviceName)((UInt16)(aDataIn[0]) & 0x0FFF);
			  nBuildNumber = (Int32)((aDataIn[0] >> 16) & 0x0FFF);
			  eDeviceBrand = DeviceBrandFromBuildNumber(nBuildNumber);

				// The serial read is attempted up to five times. Name, build and brand stay set
				// even if all five fail and false is returned.
				for(k = 0; k < 5; k++)
				{
					if (TransferMessageToBlueSYSTEM_2009(0x0E, 0x00000000, aDataIn))
					{
						cDeviceSerialNr = Convert.DeviceNameAndSerialNr19_to_SerialNr((Int32)(aDataIn[0]) & 0x7FFFF,eDeviceName);
						return (true);
					}
				}
				return false;
			}

			return false;
		}  // ReadBuildNumber_Assuming_BlueSYSTEM_2009


		public Boolean ReadBuildNumber_Assuming_BlueSYSTEM_2005()
		{
			UInt32[] aDataIn = new UInt32[1];
			Int32 k;
		

			// Same decoding as the 2009 variant but over the short frame. Type and radio flag are
			// set here because Execute goes straight to Done after this step, without the
			// device-type step.
			if (TransferMessageToBlueSYSTEM_2005(0x01, 0x00000000, aDataIn))
			{
			  eDeviceName = (DeviceName)((UInt16)(aDataIn[0]) & 0x0FFF);
			  nBuildNumber = (Int32)((aDataIn[0] >> 16) & 0x0FFF);
			  eDeviceBrand = DeviceBrandFromBuildNumber(nBuildNumber);
			  eDeviceType = DeviceType.Unknown;
			  fRadioEnable = false;

				for(k = 0; k < 5; k++)
				{
					if (TransferMessageToBlueSYSTEM_2005(0x0E, 0x00000000, aDataIn))
					{
						cDeviceSerialNr = Convert.DeviceNameAndSerialNr19_to_SerialNr((Int32)(aDataIn[0]) & 0x7FFFF,eDeviceName);
						return (true);
					}
				}
				return false;
			}

			return false;
		}  // ReadBuildNumber_Assuming_BlueSYSTEM_2005


		public Boolean ReadBuildNumber_Assuming_LegacyDevice()
		{
		  // LegacyDeviceConnected sets eDeviceName first, and the switch then fills in the rest.
		  if(LegacyDeviceConnected() != false)
		  {
			switch(eDeviceName)
			{
			  // These names get their serial from the device EEPROM. cDeviceSerialNr can be null
			  // if that read fails, yet true is still returned.
			  case DeviceName.ClinoHLS:
			  case DeviceName.ClinoPlus:
			  case DeviceName.ZeroHLS32:
			  case DeviceName.Zeromatic21:
			  case DeviceName.Zeromatic22:
			  case DeviceName.calsariaCUBE:
				  eDeviceBrand = DeviceBrand.Calsaria;
				  eDeviceType = DeviceType.Cable;
				  fRadioEnable = false;
				  cDeviceSerialNr = ReadLegacyDeviceSerialNr();

				return true;
			  // MultiTC and the 2000-series names get fixed serial strings instead of an EEPROM
			  // read.
			  case DeviceName.MultiTC:
				  eDeviceBrand = DeviceBrand.Calsaria;
				  eDeviceType = DeviceType.Cable;
				  fRadioEnable = false;
				  cDeviceSerialNr = "@MT00#";

				return true;
			  case DeviceName.Levelmeter2000:
			  case DeviceName.Clino2000:
				  eDeviceBrand = DeviceBrand.Calsaria;
				  eDeviceType = DeviceType.Cable;
				  fRadioEnable = false;
				  cDeviceSerialNr = "@L200#";

				return true;
			}

			// Names that LegacyDeviceConnected can also report, MinilevelNT and ZeroPlus, are not
			// listed above and end here with false.
			return false;
		  }
		  else return false;

		}  // ReadBuildNumber_Assuming_LegacyDevice

		
		public Boolean ReadRadioOutputPowerLevel(Int32[] lpRadioOutputPowerLevel)
		{
			UInt32[] aDataIn = new UInt32[1];
		
			// Only the low 8 bits of the reply are kept as the level.
			if (TransferMessageToBlueSYSTEM_2009(0x0E, 0x00470000, aDataIn))
			{
				lpRadioOutputPowerLevel[0] = (Int32)(aDataIn[0]) & 0xFF;
				return (true);
			}

			// A failed read reports 0x14. The device-type method treats 0x14 as Wireless, so a
			// failed read counts the same as that level.
			lpRadioOutputPowerLevel[0] = 0x14;
			return (false);
		}


		/// <summary>
		/// Reads brand (bits 0..7), type (bits 8..15) and flags (bits 16..). Bit 0x0080 of the
		/// flags forces Cable, and the low nibble is the radio enable. A brand outside 1..3 is
		/// replaced by Calsaria and written back to the device together with has-radio and
		/// radio-enable. Returns true whenever the read itself succeeded, whatever the write-backs
		/// return.
		/// </summary>
		public Boolean ReadBuildNumber_ReadDeviceTypeAndHasRadioAndRadioEnable()
		{

			UInt32[] aDataIn = new UInt32[1];
			Int32[] lTempRadioOutputPowerLevel = new Int32[1];

			// Opcode 0x0E with data 0xAA400000 reads brand, type and flags in one reply.
			if(TransferMessageToBlueSYSTEM_2009(0x0E, 0xAA400000, aDataIn) == true)
			{
			  eDeviceBrand = (DeviceBrand)((UInt16)(aDataIn[0]) & 0x00FF);
			  eDeviceType = (DeviceType)((UInt16)(aDataIn[0] >> 8) & 0x00FF);
			  // The level decides between Wireless and WirelessJapan further down: 0x13 gives
			  // WirelessJapan, and any other value, including the 0x14 of a failed read, gives
			  // Wireless.
			  ReadRadioOutputPowerLevel(lTempRadioOutputPowerLevel);
			  // Any set bit in the flags' low nibble enables radio here. Flags 0x2 give true.
			  fRadioEnable = (((UInt16)(aDataIn[0] >> 16) & 0x000F) > 0x0000);

				// In this branch the brand is corrected, and brand, has-radio and radio-enable are
				// all written back. Write failures do not change the result.
				if(eDeviceBrand > DeviceBrand.Dallavel || eDeviceBrand < DeviceBrand.Calsaria)
				{
				  eDeviceBrand = DeviceBrand.Calsaria;
				  if(((UInt16)(aDataIn[0] >> 16) & 0x0080) != 0x0000)
				  {
					eDeviceType = DeviceType.Cable;
					fRadioEnable = false;
				  }
				  else if(eDeviceType == (DeviceType)0xFF)
				  {
					// A type byte of 0xFF is only resolved to a wireless type in the
					// corrected-brand branch. With a valid brand, 0xFF falls to the last else and
					// becomes Cable.
					if(lTempRadioOutputPowerLevel[0] == 0x00000014)
					{
					  eDeviceType = DeviceType.Wireless;
					}
					else if(lTempRadioOutputPowerLevel[0] == 0x00000013)
					{
					  eDeviceType = DeviceType.WirelessJapan;
					}
					else
					{
					  eDeviceType = DeviceType.Wireless;
					}
					// Here only bit 0 of the nibble counts. Flags 0x2 now give false, while 0x3
					// give true.
					fRadioEnable = ((((UInt16)(aDataIn[0] >> 16) & 0x000F) & 0x0001) != 0x00000000);
				  }
				  else if(eDeviceType == DeviceType.Wireless)
				  {
					if(lTempRadioOutputPowerLevel[0] == 0x00000014)
					{
					  eDeviceType = DeviceType.Wireless;
					}
					else if(lTempRadioOutputPowerLevel[0] == 0x00000013)
					{
					  eDeviceType = DeviceType.WirelessJapan;
					}
					else
					{
					  eDeviceType = DeviceType.Wireless;
					}
				  }
				  else if(eDeviceType != DeviceType.Cable)
				  {
					eDeviceType = DeviceType.Cable;
					fRadioEnable = false;
				  }
				  // The corrected brand is written first. The switch writes has-radio only for the
				  // three listed types, and radio-enable is always written last.
				  WriteDeviceBrand(eDeviceBrand);
				  switch(eDeviceType)
				  {
	  				case DeviceType.Cable: WriteHasRadio(false); break;
	  				case DeviceType.Wireless: 
					case DeviceType.WirelessJapan: WriteHasRadio(true); break;
				  }
				  WriteRadioEnable(fRadioEnable);
				}
				else if(((UInt16)(aDataIn[0] >> 16) & 0x0080) != 0x0000)
				{
				  // With a valid brand and the 0x0080 flag, only has-radio and radio-enable are
				  // written back; the brand is left as read.
				  eDeviceType = DeviceType.Cable;
				  fRadioEnable = false;
				  WriteHasRadio(false);
				  WriteRadioEnable(fRadioEnable);
				}
				else if(eDeviceType == DeviceType.Wireless)
				{
				  // With a valid brand and a Wireless type, nothing is written back. Only the
				  // local choice between Wireless and WirelessJapan is made.
				  if(lTempRadioOutputPowerLevel[0] == 0x00000014)
				  {
					eDeviceType = DeviceType.Wireless;
				  }
				  else if(lTempRadioOutputPowerLevel[0] == 0x00000013)
				  {
					eDeviceType = DeviceType.WirelessJapan;
				  }
				  else
				  {
					eDeviceType = DeviceType.Wireless;
				  }
				}
				else if(eDeviceType != DeviceType.Cable)
				{
				  // With a valid brand, any type other than Cable or Wireless is forced to Cable
				  // with radio off, and both radio settings are written back.
				  eDeviceType = DeviceType.Cable;
				  fRadioEnable = false;
				  WriteHasRadio(false);
				  WriteRadioEnable(fRadioEnable);
				}

			  return (true);
			}

			return (false);

		}  // ReadBuildNumber_ReadDeviceTypeAndHasRadioAndRadioEnable


		public Boolean ReadLegacyDeviceEEPROM(Int32 nAddress, Byte[] lpData)
		{
			UInt32[] aDataIn = new UInt32[1];
			Int32 r;
		
			for (r = 0; r < 10; r++)
			{
				// The address goes into bits 8 and up of the data field, and opcode 2 asks for the
				// byte there. The call is retried up to ten times, and only the low byte of the
				// reply is kept.
				if (TransferMessageToLegacyDeviceOrMinilevelThroughLM2000(0x02, (UInt32)(nAddress << 8), aDataIn))
				{
					lpData[0] = (Byte)aDataIn[0];
					return (true);
				}
			}
					
			return (false);
		}

		public Boolean WriteLegacyDeviceEEPROM(Int32 nAddress, Byte nData)
		{
			UInt32[] aDataIn = new UInt32[1];
			Int32 r;

			for (r = 0; r < 10; r++)
			{
				// Opcode 0x0C writes one byte. Address 0x0A with data 0x5F sends 0x00000A5F. It is
				// retried up to ten times, and the reply content is not checked.
				if (TransferMessageToLegacyDeviceOrMinilevelThroughLM2000(0x0C, (UInt32)((nAddress << 8) + nData), aDataIn))
				{
					return (true);
				}
			}
		
			return (false);
		}

		/// <summary>
		/// Identifies a legacy device from the low 12 bits of the opcode-1 reply sent through the
		/// LM2000 path, and sets name, brand and (except for MinilevelNT) the build from bits
		/// 16..27. MultiTC is tried only when the LM2000 transfer itself fails.
		/// </summary>
		public Boolean LegacyDeviceConnected()
		{
			UInt32[] aDataIn = new UInt32[1];

			if (TransferMessageToLegacyDeviceOrMinilevelThroughLM2000(0x01, 0x00, aDataIn))
			{
				// Each id code maps to one name in the checks below. Unknown codes end in the
				// false at the end of this block, and MultiTC is not tried for them.
				if ((aDataIn[0] & 0x0FFF) == 4)
				{
					eDeviceName = DeviceName.MinilevelNT;
					eDeviceBrand = DeviceBrand.Calsaria;
					return (true);
				}
				if ((aDataIn[0] & 0x0FFF) == 21)
				{
					eDeviceName = DeviceName.Zeromatic21;
					eDeviceBrand = DeviceBrand.Calsaria;
					nBuildNumber = (Int32)(aDataIn[0] >> 16) & 0x0FFF;
					
					return (true);
				}
				if ((aDataIn[0] & 0x0FFF) == 22)
				{
					eDeviceName = DeviceName.Zeromatic22;
					eDeviceBrand = DeviceBrand.Calsaria;
					nBuildNumber = (Int32)(aDataIn[0] >> 16) & 0x0FFF;

					return (true);
				}
				
				if ((aDataIn[0] & 0x0FFF) == 6)
				{
					eDeviceName = DeviceName.ClinoHLS;
					eDeviceBrand = DeviceBrand.Calsaria;
					nBuildNumber = (Int32)(aDataIn[0] >> 16) & 0x0FFF;

					// Build numbers below 207 are reported as ClinoPlus instead of ClinoHLS.
					if(nBuildNumber < 207)
					{
					  eDeviceName = DeviceName.ClinoPlus;
					}

					return (true);
				}
				
				if ((aDataIn[0] & 0x0FFF) == 3)
				{
					eDeviceName = DeviceName.ZeroPlus;
					eDeviceBrand = DeviceBrand.Calsaria;
					nBuildNumber = (Int32)(aDataIn[0] >> 16) & 0x0FFF;

					// Build numbers of 444 and up are reported as ZeroHLS32 instead of ZeroPlus.
					if(nBuildNumber >= 444)
					{
					  eDeviceName = DeviceName.ZeroHLS32;
					}

					return (true);
				}

				if ((aDataIn[0] & 0x0FFF) == 36)
				{
					eDeviceName = DeviceName.calsariaCUBE;
					eDeviceBrand = DeviceBrand.Calsaria;
					nBuildNumber = (Int32)(aDataIn[0] >> 16) & 0x0FFF;

					return (true);
				}

				return (false);
			}	// ok you are there
			

			// Sends opcode 1 with data 0xAA55AA00 in the MultiTC frame. Any valid reply is enough
			// to set the MultiTC identity.
			if (TransferMessageToMultiTC(0x01, 0xAA55AA00, aDataIn))
			{
				eDeviceName = DeviceName.MultiTC;
				eDeviceBrand = DeviceBrand.Calsaria;
				nBuildNumber = (Int32)(aDataIn[0] >> 16) & 0x0FFF;
				
				return (true);
			}

			return (false);
		}


		public string ReadLegacyDeviceSerialNr()
		{
			Byte[] Data1 = new Byte[1];
			Byte[] Data2 = new Byte[1];
			Byte[] Data3 = new Byte[1];
			

			if (eDeviceName == DeviceName.MultiTC)
			{
				return ("@MT00#");
			}

			// Reads EEPROM bytes 0x0A, 0x0B and 0x0C in order. The && stops at the first failed
			// read, and the method then returns null.
			if (ReadLegacyDeviceEEPROM(0x0A, Data1) && ReadLegacyDeviceEEPROM(0x0B, Data2) && ReadLegacyDeviceEEPROM(0x0C, Data3))
			{
				int nSerialNr19;


				// Byte 0x0A is the lowest. Bytes 0x40, 0xE2, 0x01 give 0x01E240 = 123456.
				nSerialNr19 = (Data3[0] * 256 * 256) + (Data2[0] * 256) + Data1[0];

				nSerialNr19 &= 0x07FFFF;

				// After masking to 19 bits, any value above 270000 is replaced by 0 before the
				// string is built.
				if (nSerialNr19 > 270000)
				{
					nSerialNr19 = 0;
				}

				return (Convert.DeviceNameAndSerialNr19_to_SerialNr(nSerialNr19, eDeviceName));
			}

			return (null);
		}

		/// <summary>
		/// Writes a serial number in the way that fits eDeviceName, so LegacyDeviceConnected or a
		/// ReadBuildNumber step must have set the name first. Names not listed in either group
		/// return false.
		/// </summary>
		public Boolean WriteSerialNr(String cSerialNr)
		{
			Byte Head;
			Byte Middle;
			Byte Tail;
			Int32 nSerialNr19;
			switch (eDeviceName)
			{
			    case DeviceName.ZeroPlus:
				case DeviceName.MinilevelNT:
				case DeviceName.ClinoHLS:
				case DeviceName.ClinoPlus:
				case DeviceName.ZeroHLS32:
				case DeviceName.Zeromatic21:
				case DeviceName.Zeromatic22:
				    // The parsed 19-bit number is split into three bytes, low first, matching the
				    // read order in ReadLegacyDeviceSerialNr.
				    nSerialNr19 = Convert.SerialNr_to_SerialNr19(cSerialNr, 0);
					Head = (byte)(nSerialNr19 & 0xFF);
					Middle = (byte)((nSerialNr19 >> 8) & 0xFF);
					Tail = (byte)((nSerialNr19 >> 16) & 0xFF);
					// The four writes run in order and stop at the first failure. Byte 0x0D is
					// always cleared to 0.
					if (WriteLegacyDeviceEEPROM(0x0A, Head) && WriteLegacyDeviceEEPROM(0x0B, Middle) && WriteLegacyDeviceEEPROM(0x0C, Tail) && WriteLegacyDeviceEEPROM(0x0D, 0x00))
					{
					  if(eDeviceName == DeviceName.MinilevelNT)
					  {
						// MinilevelNT also gets byte 0xC8 set to 0x08, then a busy wait of
						// 20*1000*1000 Timer units, four times the lead-in wait of the sector
						// transfer. If that extra write fails, false is returned.
						if (WriteLegacyDeviceEEPROM(0xC8, 0x08))
						{
						  Int64 dwTime;
							dwTime = Timer.DateTimeNow();
							while (!Timer.DelayExpiredSince(20 * 1000 * 1000, dwTime)) ;
						  return true;
						}
					  }
					  else
					  {
						return true;
					  }
					}
		  			return false;

				case DeviceName.BlueCLINO:
				case DeviceName.BlueLEVEL:
				case DeviceName.BlueTC:
				case DeviceName.BlueMETER:
				case DeviceName.BlueMETER_SIGMA:
				case DeviceName.NivelSWISS_D:
				case DeviceName.BlueLEVEL_2D:
					int nSerialNrSet;
					int[] nSerialNrRead = new int[1];
					int r;
					int k;
					nSerialNrSet = Convert.SerialNr_to_SerialNr19(cSerialNr, 0);
					// Up to two rounds, each made of one write, whose result is ignored, and up to
					// 20 read attempts.
					for(r = 0; r < 2; r++)
					{
						WriteDeviceSerialNr(nSerialNrSet);
						for(k = 0; k < 20; k++)
						{
							if(ReadDeviceSerialNr(nSerialNrRead))
							{
								// The first successful read decides the result: a match gives
								// true, a mismatch gives false at once without a second round. The
								// second round runs only if all 20 reads of the first round fail.
								if(nSerialNrRead[0] == nSerialNrSet)
								{
									return (true);
								}
								else
								{
									return (false);
								}
							}
						}
					}
		  			return false;
			}	// switch
			return false;
		}


		/// <summary>
		/// Writes one program block chosen by nBlockNr, which counts 64-byte units of
		/// cFirmware.aRomData. The amount sent per call and the address field depend on the
		/// firmware type. For the PIC18 frames, success is a reply whose low byte is 1.
		/// </summary>
		public Boolean Loader_WriteBlock64ToProg(Firmware cFirmware, Int32 nBlockNr)
		{
			UInt32[] Data = new UInt32[1];
			Boolean[] fWriteVerfied = new Boolean[1];

			switch (cFirmware.eFirmwareType)
			{
				case FirmwareType.calsariaCUBE:
				case FirmwareType.BlueCLINO:
				case FirmwareType.BlueMETER_SIGMA:
				case FirmwareType.BlueCUBE:
				case FirmwareType.NivelSWISS_D:
				case FirmwareType.BlueLEVEL_2D:
				case FirmwareType.MultiTC:
				  // Sends 512 bytes (eight 64-byte units) from offset nBlockNr*64, with the
				  // address field 0x33010000 + nBlockNr/8. nBlockNr 16 sends offset 1024 with
				  // field 0x33010002. The wait is 11,000,000/baud + 100; at 115200 baud this is 95
				  // + 100 = 195.
				  if(TransferMessageToPIC18FxxxxOk(0x0C, (UInt32)(0x33010000 + nBlockNr/8), cFirmware.aRomData, nBlockNr*64, 512, Data, 11*1000*1000/cPort.GetBaudRate() + 100))
				  {
					if((Byte)(Data[0]) == 1)
					{
						return (true);
					}
					else
					{
						return (false);
					}
				  }
				  else
					return (false);

				case FirmwareType.ZeroHLS32:

				  // Sends 128 bytes (two units) per call, so the address field uses nBlockNr/2.
				  // nBlockNr 6 sends offset 384 with field 0x33010003.
				  if(TransferMessageToPIC18FxxxxOk(0x0C, (UInt32)(0x33010000 + nBlockNr/2), cFirmware.aRomData, nBlockNr*64, 128, Data, 11*1000*1000/cPort.GetBaudRate() + 100))
				  {
					if(((Byte)Data[0]) == 1)
					{
						return (true);
					}
					else
					{
						return (false);
					}
				  }
				  else
					return (false);

				case FirmwareType.Levelmeter2000:
				case FirmwareType.Clino2000:
				  // Sends 256 bytes. The added 0x080000 becomes both the array index and the
				  // loader address, and nBlockNr 0 sends the lead-in bytes. A sector that was not
				  // confirmed returns false even though the transfer finished.
				  if(TransferMessageSectorToLoaderLM2000CL2000(cFirmware.aRomData, nBlockNr*64+0x080000, 256, fWriteVerfied) == true)
				  {
					if(fWriteVerfied[0] == true)
					{
						return (true);
					}
					else
					{
						return (false);
					}
				  }
				  else
					return (false);

				default:
				{
				  // Any other firmware type sends one 64-byte unit with nBlockNr as the address
				  // field and a fixed wait of 530.
				  if(TransferMessageToPIC18FxxxxOk(0x0C, 0x33010000 + (UInt32)nBlockNr, cFirmware.aRomData, nBlockNr*64, 64, Data, 530))
				  {
					if((Byte)Data[0] == 1)
					{
						return (true);
					}
					else
					{
						return (false);
					}
				  }
				  else
					return (false);
				}
			}
		}

		public Boolean Loader_UpgradeProg(Firmware cFirmware)
		{
			UInt32[] aDataIn = new UInt32[1];

			// The request is retried only when the transfer fails. The first reply that arrives
			// decides the result: a low byte of 1 gives true, any other value gives false.
			for (int r = 0; r < 5; r++)
			{
				if (TransferMessageToPIC18FxxxxOk(0x0C, 0x33040000, null, 0, 0, aDataIn, 500))  // upgrade
				{
					if ((Byte)aDataIn[0] == 1)
					{
						return (true);
					}
					else
					{
						return (false);
					}
				}
			}

			return (false);
		}


		/// <summary>
		/// Returns the current state after handling one command. Each Start command only sets the
		/// first _Init state. Each Status call then advances one step, calling at most one probe
		/// method. Commands not handled, and Status while Idle, Done or Error, leave the state
		/// unchanged.
		/// </summary>
		public ExecState Execute(ExecState eExecCommand)
		{
			switch (eExecCommand)
			{
				case ExecState.Idle:
					eExecState = ExecState.Idle;
					break;

			// ####################
			// Start and Status
			// ####################
				case ExecState.ReadLegacyDeviceSerialNr_Start:
					// The state names here and below mix ReadMinilevelSerialNr_ and
					// ReadLegacyDeviceSerialNr_ prefixes, but both belong to the same legacy
					// serial path.
					eExecState = ExecState.ReadMinilevelSerialNr_Pending_LegacyDeviceConnected_Init;
					break;

				case ExecState.ReadBuildNumber_Start:
					eExecState = ExecState.ReadBuildNumber_Pending_Assuming_BlueSYSTEM_Querry_Init;
					break;
					
				case ExecState.Status:
					switch (eExecState)
					{
						// Each _Init state only resets or advances, so one Status call passes
						// before the first blocking probe runs.
						case ExecState.ReadMinilevelSerialNr_Pending_LegacyDeviceConnected_Init:
							nMinilevelConnected_Try = 0;
							eExecState = ExecState.ReadMinilevelSerialNr_Pending_LegacyDeviceConnected_Pending;
							break;
						case ExecState.ReadMinilevelSerialNr_Pending_LegacyDeviceConnected_Pending:
							if (LegacyDeviceConnected())
							{
								eExecState = ExecState.ReadLegacyDeviceSerialNr_Pending_ReadLegacyDeviceSerialNr_Init;
							}
							else
							{
							  // With the counter starting at 0, failed calls raise it to 1..10,
							  // and the eleventh failure moves to Error.
							  if(nMinilevelConnected_Try >= 10)
							  {
								eExecState = ExecState.ReadLegacyDeviceSerialNr_Error;
							  }
							  else
							  {
								nMinilevelConnected_Try++;
							  }
							}
							break;

						case ExecState.ReadLegacyDeviceSerialNr_Pending_ReadLegacyDeviceSerialNr_Init:
							eExecState = ExecState.ReadLegacyDeviceSerialNr_Pending_ReadLegacyDeviceSerialNr_Pending;
							break;
						// A null serial string from ReadLegacyDeviceSerialNr, meaning a failed
						// EEPROM read, ends in Error. Any string ends in Done.
						case ExecState.ReadLegacyDeviceSerialNr_Pending_ReadLegacyDeviceSerialNr_Pending:
							cDeviceSerialNr = ReadLegacyDeviceSerialNr();
							if (cDeviceSerialNr != null)
							{
							  eExecState = ExecState.ReadLegacyDeviceSerialNr_Done;
							}
							else
							{
							  eExecState = ExecState.ReadLegacyDeviceSerialNr_Error;
							}
							break;
						case ExecState.ReadBuildNumber_Pending_Assuming_BlueSYSTEM_Querry_Init:
							eExecState = ExecState.ReadBuildNumber_Pending_Assuming_BlueSYSTEM_Querry_Pending;
							break;
						// Probe order: query, then 2009, then 2005, then legacy. The query and
						// 2009 successes continue to the device-type step, while 2005 and legacy
						// successes go straight to Done.
						case ExecState.ReadBuildNumber_Pending_Assuming_BlueSYSTEM_Querry_Pending:
							if (ReadBuildNumber_Assuming_BlueSYSTEM_Querry())
							{
							  eExecState = ExecState.ReadBuildNumber_Pending_ReadDeviceTypeAndHasRadioAndRadioEnable_Init;
							}
							else
							{
							  eExecState = ExecState.ReadBuildNumber_Pending_Assuming_BlueSYSTEM_2009_Init;
							}
							break;

						case ExecState.ReadBuildNumber_Pending_Assuming_BlueSYSTEM_2009_Init:
							eExecState = ExecState.ReadBuildNumber_Pending_Assuming_BlueSYSTEM_2009_Pending;
							break;
						case ExecState.ReadBuildNumber_Pending_Assuming_BlueSYSTEM_2009_Pending:
							if (ReadBuildNumber_Assuming_BlueSYSTEM_2009())
							{
							  eExecState = ExecState.ReadBuildNumber_Pending_ReadDeviceTypeAndHasRadioAndRadioEnable_Init;
							}
							else
							{
							  eExecState = ExecState.ReadBuildNumber_Pending_Assuming_BlueSYSTEM_2005_Init;
							}
							break;

						case ExecState.ReadBuildNumber_Pending_Assuming_BlueSYSTEM_2005_Init:
							eExecState = ExecState.ReadBuildNumber_Pending_Assuming_BlueSYSTEM_2005_Pending;
							break;
						case ExecState.ReadBuildNumber_Pending_Assuming_BlueSYSTEM_2005_Pending:
							if (ReadBuildNumber_Assuming_BlueSYSTEM_2005())
							{
							  eExecState = ExecState.ReadBuildNumber_Done;
							}
							else
							{
							  eExecState = ExecState.ReadBuildNumber_Pending_Assuming_LegacyDevice_Init;
							}
							break;

						case ExecState.ReadBuildNumber_Pending_Assuming_LegacyDevice_Init:
							eExecState = ExecState.ReadBuildNumber_Pending_Assuming_LegacyDevice_Pending;
							break;
						// The legacy probe is the last one tried, so its failure is the only way
						// this path reaches ReadBuildNumber_Error.
						case ExecState.ReadBuildNumber_Pending_Assuming_LegacyDevice_Pending:
							if (ReadBuildNumber_Assuming_LegacyDevice())
							{
							  eExecState = ExecState.ReadBuildNumber_Done;
							}
							else
							{
							  eExecState = ExecState.ReadBuildNumber_Error;
							}
							break;

						case ExecState.ReadBuildNumber_Pending_ReadDeviceTypeAndHasRadioAndRadioEnable_Init:
							eExecState = ExecState.ReadBuildNumber_Pending_ReadDeviceTypeAndHasRadioAndRadioEnable_Pending;
							break;
						case ExecState.ReadBuildNumber_Pending_ReadDeviceTypeAndHasRadioAndRadioEnable_Pending:
							// The result is ignored, so this step always ends in Done, even if the
							// type read fails.
							ReadBuildNumber_ReadDeviceTypeAndHasRadioAndRadioEnable();
							eExecState = ExecState.ReadBuildNumber_Done;
							break;
					}
					break;
			// ####################
			// Others
			// ####################
				default:
					// Any other command, including the _Pending, _Done and _Error values passed as
					// commands, leaves eExecState unchanged.
					break;
			}
		
			return(eExecState);
		}

	}  // class Device

}
