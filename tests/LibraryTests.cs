/*
 * Runs the ObjectService library's jobs against one simulated device that a single connected
 * service shares across the class. Covered are script compilation, project save and load, the
 * product catalogue, register access and unit conversion, device commands, Profibus telegrams and
 * firmware download. Most checks read a raw register back with GetComObjectValue to prove that a
 * call reached the device. Device behaviour a test needs, such as a refused register, is switched
 * through Sim's Control. Registers, units, language and the linear unit that later tests rely on
 * are put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using item.Translation;
using Item.Ralvitia.ObjectService;
using Xunit;

namespace Item.Ralvitia.Tests
{
    /// <summary>
    /// One device on port 18830 and an ObjectService connected to it, shared by the library
    /// tests. The service is made with a product catalogue of one custom entry per kind.
    /// </summary>
    public sealed class LibraryFixture : IDisposable
    {
        public const int Port = 18830;
        internal readonly Sim Sim;
        public readonly ObjectService.ObjectService Service;
        /// <summary>
        /// A folder unique to this fixture for project and firmware files; Dispose deletes it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ralvitia-library-" + Guid.NewGuid().ToString("N"));

        public LibraryFixture()
        {
            Directory.CreateDirectory(Folder);
            Sim = new Sim(Port);
            Service = CreateWithCustomCatalogue();
            var connected = new ManualResetEventSlim();
            Service.Connected += s => connected.Set();
            // The OK from Connect is followed by a wait of up to 10 s for the Connected event.
            Assert.Equal(LogErrorCodes.OK, Service.Connect("udp://127.0.0.1:" + Port));
            Assert.True(connected.Wait(10000));
            // A busy machine (the build just ended) can make the first burst miss a reply, which
            // drops the link for a moment: the tests start once it has held for a second.
            var held = DateTime.UtcNow;
            // held is reset to the current time whenever the link is down, so the loop ends after
            // one second without a drop, or after 15 s at most; the assert then catches a link
            // that never held.
            for (var end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end && DateTime.UtcNow - held < TimeSpan.FromSeconds(1); Thread.Sleep(50))
                if (!Service.IsConnected)
                    held = DateTime.UtcNow;
            Assert.True(Service.IsConnected);
        }

        /// <summary>
        /// The service reads Custom*.xml from the working folder when it is made; this makes one
        /// in a private folder holding those files, so other processes never see them.
        /// </summary>
        public static ObjectService.ObjectService CreateWithCustomCatalogue()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ralvitia-catalogue-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Motor 9001 names Test sensor as its sensor, the same name as temperature sensor
            // 9004, and has an absolute encoder, which the encoder command in
            // DeviceCommandsReachTheDevice needs.
            File.WriteAllText(Path.Combine(dir, "CustomMotor.xml"), "<itemProductData><MotorList><MotorData><ProductNumber>9001</ProductNumber><Name>Test motor</Name>"
                + "<SensorName>Test sensor</SensorName><PolePairs>4</PolePairs><MaximumSpeed>3000</MaximumSpeed><MaximumCurrent_A>5</MaximumCurrent_A>"
                + "<NominalCurrent_A>2</NominalCurrent_A><TorqueConstant>0.5</TorqueConstant><AngleEncoder>X2B</AngleEncoder>"
                + "<HasAbsoluteEncoder>true</HasAbsoluteEncoder></MotorData></MotorList></itemProductData>");
            // Unit 9002 has feed constant 100. Unit 9006 gives only a name and feed constant 0.25,
            // for the speed-factor check in the catalogue test.
            File.WriteAllText(Path.Combine(dir, "CustomLinearUnit.xml"), "<itemProductData><LinearUnitList><LinearUnitData><ProductNumber>9002</ProductNumber>"
                + "<Name>Test unit</Name><FeedConstant>100</FeedConstant><MaximumPosition>500</MaximumPosition><MaximumSpeed>1000</MaximumSpeed>"
                + "<MaximumAcceleration>5000</MaximumAcceleration><SecurityDistance>5</SecurityDistance></LinearUnitData>"
                + "<LinearUnitData><ProductNumber>9006</ProductNumber><Name>Fine unit</Name><FeedConstant>0.25</FeedConstant></LinearUnitData></LinearUnitList></itemProductData>");
            File.WriteAllText(Path.Combine(dir, "CustomGearbox.xml"), "<itemProductData><GearboxUnitList><GearboxUnitData><ProductNumber>9003</ProductNumber>"
                + "<Name>Test gearbox</Name><GearReduction>1</GearReduction></GearboxUnitData></GearboxUnitList></itemProductData>");
            File.WriteAllText(Path.Combine(dir, "CustomTempSensor.xml"), "<itemProductData><SensorList><TempSensorData><ProductNumber>9004</ProductNumber>"
                + "<Name>Test sensor</Name><IsLinear>true</IsLinear><Resistance25>1000</Resistance25><Resistance100>1385</Resistance100></TempSensorData></SensorList></itemProductData>");
            File.WriteAllText(Path.Combine(dir, "CustomLimitSwitch.xml"), "<itemProductData><LimitSwitchList><LimitSwitchData><ProductNumber>9005</ProductNumber>"
                + "<Name>Test switch</Name><IsOpener>true</IsOpener></LimitSwitchData></LimitSwitchList></itemProductData>");
            // The working folder is process-wide, so it is switched only around the constructor
            // and restored in finally. The catalogue folder is removed straight after.
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            try
            {
                return new ObjectService.ObjectService(ObjectServiceMode.Expert);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
                Directory.Delete(dir, true);
            }
        }

        public void Dispose()
        {
            // The service is disposed before the device it talks to.
            Service.Dispose();
            Sim.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The library jobs (project files, catalogue, registers, device commands, telegrams, firmware
    /// download) and the script rules, run through the ObjectService library's public calls against the device stand-in.
    /// </summary>
    public class LibraryTests : IClassFixture<LibraryFixture>
    {
        private readonly LibraryFixture f;
        private readonly IObjectService os;

        public LibraryTests(LibraryFixture fixture)
        {
            f = fixture;
            os = fixture.Service;
        }

        [Fact]
        public void ScriptParserCompilesAGoodScript()
        {
            // LoadScript returns errors keyed by zero-based line. This script mixes lower case,
            // GEHE, a comma as decimal separator, a doubled space and omitted speeds, modes and
            // waypoint signals.
            Dictionary<int, string> errors = os.LoadScript(string.Join("\r\n",
                "enable 1", "REF", "PAUSE 1,5 SEC", "GEHE 10 MM 50 MM/S 500 MM/S2 R", "SETWP 3 100 50 1000 A 4 5", "MOVEWP  3",
                "SETDOUT 2 TRUE", "WAITDIN 1 2 SEC", "LOOP:", "SIGNAL 2846 7", "WAITSIGNAL 5 1 MIN", "GOTO LOOP", "DISABLE 1", "RESET 1",
                "MOVE 20 MM", "MOVE 30 MM 40 MM/S", "SETWP 4 60 MM 70 MM/S"));
            Assert.Empty(errors);
            // GetScript writes out the compiled form. GEHE becomes MOVE, 1,5 SEC becomes 1500 MS
            // and 1 MIN becomes 60000 MS. R and A become PosReplace and PosAppend, and a missing
            // mode becomes PosAppend. A MOVE without speeds gets 100 MM/S and 3000 MM/S2, and a
            // SETWP without signals gets -1 for both. Arguments after ENABLE, DISABLE and RESET
            // are dropped.
            Assert.Equal(string.Join("\r\n", "STARTSCRIPT", "0 ENABLE", "1 REF", "2 PAUSE 1500 MS", "3 MOVE 10 MM 50 MM/S 500 MM/S2 PosReplace",
                "4 SETWP 3 100 MM 50 MM/S 1000 MM/S2 PosAppend S1: 4 S2: 5 EndSpeed: 0", "5 MOVEWP 3", "6 SETDOUT 2 TRUE", "7 WAITDIN 1 2000 MS",
                "8 LOOP:", "9 SIGNAL <2846> 7", "10 WAITSIGNAL 5 60000 MS", "11 GOTO LOOP:", "12 DISABLE", "13 RESET",
                "14 MOVE 20 MM 100 MM/S 3000 MM/S2 PosAppend", "15 MOVE 30 MM 40 MM/S 3000 MM/S2 PosAppend",
                "16 SETWP 4 60 MM 70 MM/S 3000 MM/S2 PosAppend S1: -1 S2: -1 EndSpeed: 0", "ENDSCRIPT", ""), os.GetScript());

            // A value that does not parse is reported, not taken as 0.
            errors = os.LoadScript(string.Join("\r\n", "MOVE X", "MOVEWP X", "SETWP X 10"));
            // Keys 0, 1 and 2: each of the three lines fails by itself.
            Assert.Equal(new[] { 0, 1, 2 }, errors.Keys);
        }

        [Fact]
        public void ProjectFileSavedAndLoadedAppliesTheSavedValuesAgain()
        {
            Assert.Equal(LogErrorCodes.OK, os.SetNewLinearMotionUnit(9002)); // positions convert with its feed constant
            // Each version is saved with values that differ by version (address 11 or 12, position
            // 121 or 122, speed 41 or 42). The live values are then overwritten with 99 and 10/80,
            // so only a working load brings the saved ones back.
            foreach (int version in new[] { 1, 2 })
            {
                string file = Path.Combine(f.Folder, "project" + version + ".imd");
                Assert.Equal(LogErrorCodes.OK, os.WriteComObject(ComObjectType.PROFIADDRESSBASE, (uint)(10 + version)));
                Assert.Equal(LogErrorCodes.OK, os.SetPosition(7, PositioningMode.PosAppend, 120 + version, 40 + version, 500));
                Assert.Equal(LogErrorCodes.OK, os.SaveiMSiMDFile(file, version));

                Assert.Equal(LogErrorCodes.OK, os.WriteComObject(ComObjectType.PROFIADDRESSBASE, 99u));
                Assert.Equal(LogErrorCodes.OK, os.SetPosition(7, PositioningMode.PosAppend, 10, 80, 500));
                Assert.Equal(LogErrorCodes.OK, os.LoadiMSiMDFile(file, ProductInfo: false));

                // PROFIADDRESSBASE is register 887. Entry 7 of the position table is read through
                // POSITIONPOINTER, with its end position and speed converted back to millimetres.
                Assert.Equal(10 + version, os.GetComObjectValue(887, 0));
                Assert.Equal(120.0 + version, os.GetComObjectValue<double>(ComObjectType.POSITIONPOINTER, 7, ComObjectType.POSITIONENDH), 3);
                Assert.Equal(40.0 + version, os.GetComObjectValue<double>(ComObjectType.POSITIONPOINTER, 7, ComObjectType.POSITIONSPEED), 3);
            }
        }

        // Project file error paths: a save in a version the writer lacks, a step of the load that
        // throws, a file whose version is not found
        [Fact]
        public void ProjectFileOfAnUnknownVersionIsRefusedAndAnUnknownSaveVersionWritesVersion2()
        {
            string file = Path.Combine(f.Folder, "project3.imd");
            Assert.Equal(LogErrorCodes.OK, os.SetPosition(7, PositioningMode.PosAppend, 100, 40, 500));
            // Version 3 is refused with IMD_IMS_Write_UnsupportedVersion, yet a version 2 file is
            // written and loads with OK.
            Assert.Equal(LogErrorCodes.IMD_IMS_Write_UnsupportedVersion, os.SaveiMSiMDFile(file, 3));
            Assert.Contains("FileVersion=\"2\"", File.ReadAllText(file));
            Assert.Equal(LogErrorCodes.OK, os.LoadiMSiMDFile(file, ProductInfo: false));
            // A PositionChanged subscriber that throws makes the load return NoWrite_UnknownError
            // instead of passing the exception on; it is removed in finally.
            Action<ObjectService.ObjectService, PositionInfo> onPosition = (s, p) => { throw new InvalidOperationException(); };
            f.Service.PositionChanged += onPosition;
            try { Assert.Equal(LogErrorCodes.NoWrite_UnknownError, os.LoadiMSiMDFile(file, ProductInfo: false)); }
            finally { f.Service.PositionChanged -= onPosition; }

            Assert.Equal(LogErrorCodes.OK, os.WriteComObject(ComObjectType.PROFIADDRESSBASE, 21u));
            // A file without a FileVersion attribute is refused as BadFormat and writes nothing,
            // so register 887 keeps 21.
            File.WriteAllText(file, "<iMSFile><ComObject ID=\"887\" Value=\"5\"/></iMSFile>");
            Assert.Equal(LogErrorCodes.IMD_IMS_Read_BadFormat, os.LoadiMSiMDFile(file));
            Assert.Equal(21, os.GetComObjectValue(887, 0));
        }

        [Fact]
        public void CatalogueOffersCustomEntriesOnceAndComponentSetupAppliesThem()
        {
            // A second service made in the same process (as the command server does per axis)
            // must not add the custom entries again.
            LibraryFixture.CreateWithCustomCatalogue().Dispose();
            // Each list holds exactly the custom entries, once each, so the names must match in
            // full.
            Assert.Equal(new[] { "Test motor" }, os.GetMotorList().Select(x => x.Name));
            Assert.Equal(new[] { "Test unit", "Fine unit" }, os.GetLinearUnitList().Select(x => x.Name));
            Assert.Equal(new[] { "Test gearbox" }, os.GetGearboxList().Select(x => x.Name));
            Assert.Equal(new[] { "Test sensor" }, os.GetTempSensorList().Select(x => x.Name));
            Assert.Equal(new[] { "Test switch" }, os.GetLimitSwitchList().Select(x => x.Name));
            Assert.Equal("Test motor", os.GetMotorData(9001).Name);
            Assert.Equal(100.0, os.GetLinearUnitData(9002).FeedConstant);
            // Gearbox 1 is not in the catalogue, so its data is null.
            Assert.Null(os.GetGearboxUnitData(1));

            // The setup must keep the link up. Registers 1504, 1505, 1506 and 1514 then hold the
            // motor, linear unit, gearbox and limit switch numbers.
            Assert.Equal(LogErrorCodes.OK, os.SetBasicComponentSetup(9003, 9002, 9001, 9004, 9005));
            Assert.True(os.IsConnected);
            Assert.Equal(9001, os.GetCurrentMotorData().ProductNumber);
            Assert.Equal(9002, os.GetCurrentLMUData().ProductNumber);
            Assert.Equal(9003, os.GetCurrentGearboxData().ProductNumber);
            Assert.Equal(9004, os.GetCurrentTempSensorData().ProductNumber); // the motor's sensor
            Assert.Equal(9005, os.GetCurrentLimitSwitchData().ProductNumber);
            Assert.Equal(new[] { 9001, 9002, 9003, 9005 }, new[] { 1504, 1505, 1506, 1514 }.Select(i => os.GetComObjectValue(i, 0)));
            // A product number not in the catalogue writes nothing and reports no motor.
            var reported = new List<MotorData>();
            Action<ObjectService.ObjectService, MotorData> onMotor = (s, m) => reported.Add(m);
            os.MotorChanged += onMotor;
            // An unknown motor number still returns OK. MotorChanged fires once with null, and
            // register 1504 keeps 9001.
            try { Assert.Equal(LogErrorCodes.OK, os.SetNewMotor(4242)); }
            finally { os.MotorChanged -= onMotor; }
            Assert.Null(Assert.Single(reported));
            Assert.Null(os.GetMotorData(4242));
            Assert.Equal(9001, os.GetComObjectValue(1504, 0));
            // The device reports controller type 2030, which no catalogue entry names.
            Assert.Equal("Unknown", os.GetCurrentControllerData().Name); // the controller type is not in the catalogue
            Assert.Equal("2030", os.GetCurrentControllerData().ArsType);

            // A total feed constant of 0.25: the speed factor (831 over 832) is still 60 / 0.25.
            os.SetNewLinearMotionUnit(9006, ConvertPositions: false);
            // The finally restores unit 9002 without converting positions, so later tests keep the
            // same position table.
            try { Assert.Equal(240.0, (double)os.GetComObjectValue(831, 0) / os.GetComObjectValue(832, 0)); }
            finally { os.SetNewLinearMotionUnit(9002, ConvertPositions: false); }
        }

        [Fact]
        public void RegistersAreReadWrittenConvertedAndReported()
        {
            // The device reports motor 25.0, power stage 30.0 and capacitor 28.0; the text form
            // adds the unit.
            Assert.Equal("25.0 °C", os.GetComObjectText(ComObjectType.TEMPMOTOR));
            Assert.Equal(30.0, os.GetComObjectValue<double>(ComObjectType.TEMPLEISTUNG));
            Assert.Equal(28.0, os.GetComObject(ComObjectType.TEMPKONDENSATOR).GetValue<double>());
            // Register 176 stores the filter time scaled by 10000: writing 1.5 gives 15000, and a
            // raw 25000 reads back as 2.5.
            Assert.Equal(LogErrorCodes.OK, os.WriteComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT, 1.5));
            Assert.Equal(15000, os.GetComObjectValue(176, 0));
            Assert.Equal(LogErrorCodes.OK, os.WriteComObject(176, 0, 4, 25000));
            Assert.Equal(2.5, os.GetComObjectValue<double>(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT));
            ComObjectValue filter = os.GetComObject(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT);
            filter.TValue = 3; // a whole number for a register shown in ms
            Assert.Equal(LogErrorCodes.OK, f.Service.WriteComObject(filter));
            Assert.Equal(30000, os.GetComObjectValue(176, 0));
            // A position table field written through pointer entry 9 reads back as 55.0.
            Assert.Equal(LogErrorCodes.OK, os.WriteComObject(ComObjectType.POSITIONPOINTER, 9, ComObjectType.POSITIONSPEED, 55.0));
            Assert.Equal(55.0, os.GetComObjectValue<double>(ComObjectType.POSITIONPOINTER, 9, ComObjectType.POSITIONSPEED), 3);
            Assert.Contains(os.GetComObjectList(), v => v.ID == ComObjectType.TEMPMOTOR && v.GetValue<double>() == 25.0);

            var unitChanged = new ManualResetEventSlim();
            Action<ObjectService.ObjectService, ComObjectValue> onUnit = (s, v) => { if (v.ID == ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT) unitChanged.Set(); };
            os.RegisterUnitChanged += onUnit;
            // The unit is switched to temperature, which must be reported and raise
            // RegisterUnitChanged within 2 s. The finally sets TIME back, and the last assert
            // checks that the original unit text has returned.
            string unit = os.GetComObjectUnit(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT);
            try
            {
                os.SetComObjectUnit(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT, ComUnitType.TEMP);
                Assert.Equal("°C", os.GetComObjectUnit(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT));
                Assert.True(unitChanged.Wait(2000));
            }
            finally
            {
                os.RegisterUnitChanged -= onUnit;
                os.SetComObjectUnit(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT, ComUnitType.TIME);
            }
            Assert.Equal(unit, os.GetComObjectUnit(ComObjectType.VERGLEICHSSCHLEPPFEHLERFILTERZEIT));

            var points = new List<SubscriptionDataPoint>();
            var history = new ManualResetEventSlim();
            Action<ObjectService.ObjectService, List<SubscriptionDataPoint>> onHistory = (s, l) => { lock (points) points.AddRange(l); history.Set(); };
            os.DataHistoryChanged += onHistory;
            try
            {
                // points is filled from the event handler, so it is locked wherever it is touched.
                // After Unsubscribe the list is cleared, and 300 ms must then pass with nothing
                // added.
                os.Subscribe(new SubscriptionRequest { ComObject = ComObjectType.TEMPLEISTUNG, IntervalInMS = 20, SendHistory = true });
                Assert.True(history.Wait(2000));
                os.Unsubscribe(ComObjectType.TEMPLEISTUNG);
                lock (points)
                {
                    Assert.All(points, p => { Assert.Equal(ComObjectType.TEMPLEISTUNG, p.ComObject); Assert.Equal(30.0, p.Value); });
                    points.Clear();
                }
                Thread.Sleep(300);
                lock (points) Assert.Empty(points);
            }
            finally { os.DataHistoryChanged -= onHistory; }

            // A field write the device refuses while record 0 is reset is reported.
            f.Sim[0].Control("REFUSE 1442 1"); // POSITIONRUCKFREI
            // The refusal is lifted in finally, so later writes to register 1442 succeed.
            try { Assert.Equal(LogErrorCodes.NoWrite_ErrorReturned, os.DeleteAllPositions()); }
            finally { f.Sim[0].Control("REFUSE 1442 0"); }

            try
            {
                // SetLanguage reports whether the culture was taken: de switches the engine, while
                // xx is refused and leaves de in place. The finally returns to en.
                Assert.True(os.SetLanguage("de"));
                Assert.Equal("de", TranslationEngine.Engine.CurrentCulture.TwoLetterISOLanguageName);
                Assert.False(os.SetLanguage("xx"));
                Assert.Equal("de", TranslationEngine.Engine.CurrentCulture.TwoLetterISOLanguageName);
            }
            finally { os.SetLanguage("en"); }
        }

        [Fact]
        public void DeviceCommandsReachTheDevice()
        {
            // A measuring drive refused for the operating mode can be asked for again (the
            // factory values below put the mode back).
            Assert.Equal(LogErrorCodes.OK, os.SendDeviceCommandToController(RalvitiaCmd.EnableController));
            Assert.Equal(LogErrorCodes.OK, os.WriteComObject(ComObjectType.BETRIEBSART, 5u)); // speed control
            for (int i = 0; i < 2; i++)
                Assert.Equal(LogErrorCodes.MovementFailed_WrongMode, os.SendMovementCommandToController(MovementMode.CalibrateExtents, ForceMode: false));

            Assert.Equal(LogErrorCodes.OK, os.SendDeviceCommandToController(RalvitiaCmd.SaveData));
            // Each reset must leave the link up. Register 887 is set to 5 before each
            // factory-value command and reads 0 after it, with or without communication
            // parameters.
            Assert.Equal(LogErrorCodes.OK, os.SendDeviceCommandToController(RalvitiaCmd.DeviceReset));
            Assert.True(os.IsConnected);
            Assert.Equal(LogErrorCodes.OK, os.WriteComObject(ComObjectType.PROFIADDRESSBASE, 5u));
            Assert.Equal(LogErrorCodes.OK, os.SendDeviceCommandToController(RalvitiaCmd.DeviceSetFactoryValuesAndReset));
            Assert.True(os.IsConnected);
            Assert.Equal(0, os.GetComObjectValue(887, 0));
            Assert.Equal(LogErrorCodes.OK, os.WriteComObject(ComObjectType.PROFIADDRESSBASE, 5u));
            Assert.Equal(LogErrorCodes.OK, os.SendDeviceCommandToController(RalvitiaCmd.DeviceSetFactoryValuesWithoutCommParas));
            Assert.Equal(0, os.GetComObjectValue(887, 0));
            // The SD commands return their own completion codes. Register 1776 shows 1 after
            // saving and 2 after reading.
            Assert.Equal(LogErrorCodes.SaveToSDCompleted, os.SendDeviceCommandToController(RalvitiaCmd.SaveToSD));
            Assert.Equal(1, os.GetComObjectValue(1776, 0));
            Assert.Equal(LogErrorCodes.LoadFromSDCompleted, os.SendDeviceCommandToController(RalvitiaCmd.ReadFromSD));
            Assert.True(os.IsConnected);
            Assert.Equal(2, os.GetComObjectValue(1776, 0));

            // SetAnalogOutput selects function 9 in register 1066 and writes the voltage. For
            // Dout1, SetDigitalOutput sets bit 1 (value 2) of register 1080.
            Assert.Equal(LogErrorCodes.OK, os.SetAnalogOutput(AnalogOut.Amon0, 2.5));
            Assert.Equal(9, os.GetComObjectValue(1066, 0)); // FUNCTIONAOUT0: fixed voltage
            Assert.Equal(2.5, os.GetComObjectValue<double>(ComObjectType.FIXEDVOLTAGEAOUT0));
            Assert.Equal(LogErrorCodes.OK, os.SetDigitalOutput(DigitalOut.Dout1, true));
            Assert.Equal(2, os.GetComObjectValue(1080, 0) & 2);
            // The encoder command code lands in register 490 and the reference method of
            // SetZeroPoint in register 574.
            Assert.Equal(LogErrorCodes.OK, os.SetNewMotor(9001, true)); // a motor with an absolute encoder
            Assert.Equal(LogErrorCodes.OK, os.SendEncoderCommand(EncoderCommand.SAVE_PARAMETERS));
            Assert.Equal((int)EncoderCommand.SAVE_PARAMETERS, os.GetComObjectValue(490, 0));
            Assert.Equal(LogErrorCodes.OK, os.SetZeroPoint(100, ReferenceMethod.PARAMETER_ZP_SETZEN));
            Assert.Equal((int)ReferenceMethod.PARAMETER_ZP_SETZEN, os.GetComObjectValue(574, 0));
            // Each feed constant is stored as a numerator and a denominator: subindices 1 and 2 of
            // 0x6092 for CAN, and index 4 of registers 87 and 88 for Profibus. Both quotients must
            // be 50.
            Assert.Equal(LogErrorCodes.OK, os.SetCANFeedConstant(50));
            Assert.Equal(50.0, (double)os.GetComObjectValue(0x6092, 1) / os.GetComObjectValue(0x6092, 2));
            Assert.Equal(LogErrorCodes.OK, os.SetProfibusFeedConstant(50));
            Assert.Equal(50.0, (double)os.GetComObjectValue(87, 4) / os.GetComObjectValue(88, 4));

            // The stand-in keeps no error history: plant entry 0 of the error buffer (main 5, sub 2).
            Assert.Equal(LogErrorCodes.OK, os.WriteComObject(624, 0, 4, 0));
            // Going by the dump below, 0x05020012 holds main code 05 in the top byte, sub code 02
            // in the next byte, and constant 0x12 in the low 16 bits.
            Assert.Equal(LogErrorCodes.OK, os.WriteComObject(625, 0, 4, 0x05020012));
            Assert.Equal(LogErrorCodes.OK, os.WriteComObject(627, 0, 4, 0));
            // DumpErrors writes ErrorDumpLog.xml to the working folder. Deleting any old file
            // first makes the check read this dump.
            File.Delete("ErrorDumpLog.xml");
            Assert.Equal(LogErrorCodes.OK, os.DumpErrors());
            ErrorDump dump;
            using (var r = File.OpenRead("ErrorDumpLog.xml"))
                dump = (ErrorDump)new XmlSerializer(typeof(ErrorDump)).Deserialize(r);
            ErrorDescription error = Assert.Single(dump.Errors);
            Assert.Equal("05-02", error.Code);
            Assert.Equal(0x12u, error.Const);
            Assert.Empty(dump.Warnings);

            // An emergency stop of an enabled axis leaves it stopped; a subscriber that reads the
            // status on another thread (as a window's Invoke does) gets it at once.
            bool readElsewhere = true;
            // readElsewhere is ANDed over each status event; an event whose MovementStatus read on
            // a Task does not finish within 2 s makes it false.
            Action<ObjectService.ObjectService> onStatus = s => readElsewhere &= Task.Run(() => s.MovementStatus).Wait(2000);
            os.MovementStatusChanged += onStatus;
            try
            {
                Assert.Equal(LogErrorCodes.OK, os.SendDeviceCommandToController(RalvitiaCmd.EnableController));
                Assert.Equal(LogErrorCodes.OK, os.SendMovementCommandToController(MovementMode.NotAus));
            }
            finally { os.MovementStatusChanged -= onStatus; }
            Assert.Equal(MovementStatus.STOPPED, os.MovementStatus);
            Assert.True(readElsewhere);
        }

        [Fact]
        public void ProfibusTelegramsAreReadEditedAndSubscribed()
        {
            // Receive0 has 10 slots, all empty.
            TelegramStructure receive = os.GetTelegramStructure(ProfiBusTelegramType.Receive0);
            Assert.Equal(10, receive.Structure.Count);
            Assert.All(receive.Structure.Values, s => Assert.Equal(ProfiBusPNU.NULL, s.PNU));

            TelegramStructure changed = null;
            Action<ObjectService.ObjectService, TelegramStructure> onChanged = (s, t) => changed = t;
            os.TelegramStructureChanged += onChanged;
            try
            {
                // Slot 1 of Send1 is set to ACTUALPOSITION. The event carries Send1, the slot
                // takes the parameter's int type and name, and slot 1 of Receive1 stays empty.
                Assert.Equal(LogErrorCodes.OK, os.EditTelegramStructure(ProfiBusTelegramType.Send1, (ProfiBusDataSlot)1, ProfiBusPNU.ACTUALPOSITION, 0));
            }
            finally { os.TelegramStructureChanged -= onChanged; }
            Assert.Equal(ProfiBusTelegramType.Send1, changed.TelegramType);
            TelegramDataSlot slot = os.GetTelegramStructure(ProfiBusTelegramType.Send1).Structure[(ProfiBusDataSlot)1];
            Assert.Equal(ProfiBusPNU.ACTUALPOSITION, slot.PNU);
            Assert.Equal(typeof(int), slot.DataType);
            Assert.Equal("PositionActualValue", slot.Name);
            Assert.Equal(ProfiBusPNU.NULL, os.GetTelegramStructure(ProfiBusTelegramType.Receive1).Structure[(ProfiBusDataSlot)1].PNU);

            // First with the send telegram pointer refused: its layout cannot be read, and the
            // telegram still arrives, without slots.
            foreach (int refused in new[] { 1, 0 })
            {
                TelegramPackage package = null;
                var sent = new ManualResetEventSlim();
                Action<ObjectService.ObjectService, TelegramPackage> onData = (s, p) => { package = p; sent.Set(); };
                // In the first pass, REFUSE 897 1 makes the device refuse the send telegram
                // pointer. The finally clears it after each pass so later tests get answers.
                f.Sim[0].Control("REFUSE 897 " + refused); // PROFINETSENDTELEGRAMPOINTER
                os.TelegramDataSend += onData;
                try
                {
                    // Once subscribed, TelegramDataSend delivers packages holding both telegrams;
                    // one package is enough before unsubscribing.
                    os.SubscribeToTelegram();
                    Assert.True(sent.Wait(2000));
                }
                finally
                {
                    os.UnsubscribeFromTelegram();
                    os.TelegramDataSend -= onData;
                    f.Sim[0].Control("REFUSE 897 0");
                }
                Assert.Equal(ProfiBusTelegramType.Receive0, package.TelegramFromSPS.TelegramType);
                Assert.Equal(ProfiBusTelegramType.Send0, package.TelegramFromController.TelegramType);
                // Send0 has no slots when its layout could not be read, and 10 otherwise.
                Assert.Equal(refused == 1 ? 0 : 10, package.TelegramFromController.Structure.Count);
            }
        }

        [Fact]
        public void FirmwareDownloadSendsTheFileAndTheDeviceRunsTheNewRevision()
        {
            string file = Path.Combine(f.Folder, "firmware.s19");
            // Three S-record lines: a header, one data record and an end record.
            File.WriteAllText(file, "S00F000068656C6C6F202020202000003C\nS11F00007C0802A6900100049421FFF07C6C1B787C8C23783C6000003863000026\nS9030000FC\n");
            uint revision = os.GetComObjectValue<uint>(ComObjectType.FWREVISION);
            // Both calls return 0 on success. After FirmwareDownloadControl(0) the device must
            // still be connected, with the revision one higher.
            Assert.Equal(0, os.FirmwareDownload(file));
            Assert.Equal(0, os.FirmwareDownloadControl(0));
            Assert.True(os.IsConnected);
            Assert.Equal(revision + 1, os.GetComObjectValue<uint>(ComObjectType.FWREVISION));

            // A device that leaves the end record unanswered (here: a relay that drops it) fails the download.
            using (var relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The relay forwards device replies to the last client address seen, and forwards
                // client messages to the device except those starting with FWDE, which it drops.
                // Receive throws once the relay is disposed, which ends the task.
                Task.Run(() =>
                {
                    IPEndPoint from = null, client = null;
                    try
                    {
                        while (true)
                        {
                            byte[] d = relay.Receive(ref from);
                            if (from.Port == LibraryFixture.Port)
                                relay.Send(d, d.Length, client);
                            else if (!Encoding.ASCII.GetString(d).StartsWith("FWDE"))
                            {
                                client = from;
                                relay.Send(d, d.Length, new IPEndPoint(IPAddress.Loopback, LibraryFixture.Port));
                            }
                        }
                    }
                    catch (Exception) { } // the relay was closed
                });
                // A second service connects to the relay's port, so only its traffic passes
                // through the relay; its download must return -1.
                var other = new ObjectService.ObjectService(ObjectServiceMode.Expert);
                try
                {
                    var connected = new ManualResetEventSlim();
                    other.Connected += s => connected.Set();
                    Assert.Equal(LogErrorCodes.OK, other.Connect("udp://127.0.0.1:" + ((IPEndPoint)relay.Client.LocalEndPoint).Port));
                    Assert.True(connected.Wait(10000));
                    Assert.Equal(-1, other.FirmwareDownload(file));
                }
                finally { other.Dispose(); }
            }
        }
    }
}
