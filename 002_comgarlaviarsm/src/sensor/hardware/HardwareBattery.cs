/*
 * Exposes the system battery as a hardware node with up to five sensors: charge state, full-charge
 * lifetime, remaining percent, remaining time and power line state. The constructor registers the
 * node with the SensorServer only when a battery is present. The sensors themselves are created
 * lazily by CheckHardware on each Update. Every update reads the same PowerStatus object and
 * creates a sensor the first time its value is known, then writes the value. It removes the sensor
 * again whenever the value turns unknown, so a sensor field is null exactly when that sensor is
 * not registered with the server. When the battery disappears, all five sensors are removed, and
 * the node is registered again once the battery returns.
 */
using com.garlavia.rsm.service;
using System;
using System.Windows.Forms;

namespace com.garlavia.rsm.sensor.hardware
{
    internal class HardwareBattery : IRsmHardware
    {
        private int id;
        private IRsmHardware parent;
        private SensorServer server;
        /// <summary>
        /// Captured once when the object is built; every later update reads its properties through
        /// this same reference.
        /// </summary>
        private PowerStatus status = System.Windows.Forms.SystemInformation.PowerStatus;

        /// <summary>
        /// Prefix of every sensor identifier, so the charge sensor becomes "/battery/status", and
        /// also the parent identifier passed to each sensor.
        /// </summary>
        private string identifier = "/battery";

        private SensorInt chargeStatus;
        private SensorLong fullLifeTime;
        private SensorFloat lifePercent;
        private SensorLong lifeRemaining;
        private SensorInt lineStatus;

        /// <summary>
        /// True while this node is registered with the server; CheckHardware uses it to call
        /// HardwareAdded only once after a battery reappears.
        /// </summary>
        public bool added = false;

        internal HardwareBattery(IRsmHardware parent, SensorServer server)
        {
            this.parent = parent;
            this.server = server;
            if (status.BatteryChargeStatus != System.Windows.Forms.BatteryChargeStatus.NoSystemBattery)
            {
                added = true;
                server.HardwareAdded(this);
            }


        }

        public int Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        public string Identifier
        {
            get
            {
                return identifier;
            }
        }

        public string Name
        {
            get
            {
                return "Battery";
            }
            set
            {
                throw new Exception("\"Set name\" not implemented.");
            }
        }

        public string Parent
        {
            get
            {
                return parent.Identifier;
            }
        }

        public int Type
        {
            get
            {
                return HardwareTypes.BATTERY;
            }
        }

        /// <summary>
        /// Runs on every Update and returns early when no battery exists. Otherwise each sensor
        /// block follows the same pattern: create and register the sensor on a known value, then
        /// set the value, or remove the sensor and null its field when the value becomes unknown.
        /// </summary>
        private void CheckHardware()
        {
            if (status.BatteryChargeStatus == System.Windows.Forms.BatteryChargeStatus.NoSystemBattery)
            {

                if (chargeStatus != null)
                {
                    server.SensorRemoved(chargeStatus);
                    this.chargeStatus = null;
                }

                if (fullLifeTime != null)
                {
                    server.SensorRemoved(fullLifeTime);
                    this.fullLifeTime = null;
                }

                if (lifePercent != null)
                {
                    server.SensorRemoved(lifePercent);
                    this.lifePercent = null;
                }

                if (lifeRemaining != null)
                {
                    server.SensorRemoved(lifeRemaining);
                    lifeRemaining = null;
                }

                if (lineStatus != null)
                {
                    server.SensorRemoved(lineStatus);
                    this.lineStatus = null;
                }

                // Cleared so that the next update that sees a battery calls HardwareAdded again.
                added = false;
                return;
            }
            else
            {
                if (!added)
                {
                    added = true;
                    server.HardwareAdded(this);
                }
            }
            // CHARGE STATUS

            BatteryChargeStatus st = status.BatteryChargeStatus;


            // Only a known state creates the sensor, so the Charging and default cases below
            // always find it non-null.
            if (this.chargeStatus == null && st != System.Windows.Forms.BatteryChargeStatus.Unknown)
            {
                this.chargeStatus = new SensorInt(identifier + "/status", "Battery Status", HardwareTypes.BATTERY, identifier);
                server.SensorAdded(this.chargeStatus);
            }

            // Charging reports 1, also when combined with the High, Low or Critical flag. Every
            // other known state reports 0.
            switch (st)
            {
                case System.Windows.Forms.BatteryChargeStatus.Charging:
                    this.chargeStatus.SetInt(1);
                    break;
                // Unknown must be matched before the default case, because its value 255 has the
                // Charging bit (8) set and would otherwise report 1.
                case System.Windows.Forms.BatteryChargeStatus.Unknown:
                    if (chargeStatus != null)
                    {
                        server.SensorRemoved(this.chargeStatus);
                        this.chargeStatus = null;
                    }
                    break;
                default:
                    this.chargeStatus.SetInt((st & System.Windows.Forms.BatteryChargeStatus.Charging) != 0 ? 1 : 0);
                    break;
            }

            // BATTERY LIFEFULL
            long lifeFull = status.BatteryFullLifetime;
            // A value of -1 marks an unknown lifetime, and for it the sensor is neither created
            // nor kept.
            if (this.fullLifeTime == null && lifeFull != -1)
            {
                // Battery sensor type codes run from HardwareTypes.BATTERY for the charge state to
                // BATTERY + 4 for the power line, one per sensor.
                this.fullLifeTime = new SensorLong(identifier + "/fulllifetime", "Maximum Battery Time", HardwareTypes.BATTERY + 1, identifier);
                server.SensorAdded(this.fullLifeTime);
            }

            if (this.fullLifeTime != null)
            {
                if (lifeFull == -1)
                {
                    server.SensorRemoved(this.fullLifeTime);
                    this.fullLifeTime = null;

                }
                else
                {
                    // The reported seconds are multiplied by 1000, so 7200 s is sent as 7200000.
                    this.fullLifeTime.SetLong(lifeFull * 1000);
                }
            }

            // BATTERY PERCENT REMAINING
            float batteryLifeRemaining = (status.BatteryLifePercent * 100);
            // BatteryLifePercent is a fraction, so 0.85 becomes 85; any result outside 0 to 100
            // counts as unknown and creates no sensor.
            if (this.lifePercent == null && batteryLifeRemaining >= 0 && batteryLifeRemaining <= 100)
            {
                lifePercent = new SensorFloat(identifier + "/lifepercent", "Remaining Battery", HardwareTypes.BATTERY + 2, identifier);
                server.SensorAdded(lifePercent);
            }

            if (lifePercent != null)
            {
                // An unknown level removes the sensor; 0% is a real value and is sent.
                if (batteryLifeRemaining < 0 || batteryLifeRemaining > 100)
                {
                    server.SensorRemoved(lifePercent);
                    lifePercent = null;
                }
                else
                {
                    this.lifePercent.SetFloat(batteryLifeRemaining);
                }
            }


            // BATTERY LIFE REMAINING
            lifeFull = status.BatteryLifeRemaining;
            // lifeFull is reused here for the remaining time, with the same -1 rule and the same
            // scaling by 1000 as the full lifetime.
            if (this.lifeRemaining == null && lifeFull != -1)
            {
                lifeRemaining = new SensorLong(identifier + "/liferemaining", "Remaining Time", HardwareTypes.BATTERY + 3, identifier);
                server.SensorAdded(lifeRemaining);
            }

            if (this.lifeRemaining != null)
            {
                if (lifeFull == -1)
                {
                    server.SensorRemoved(this.lifeRemaining);
                    this.lifeRemaining = null;
                }
                else
                {
                    this.lifeRemaining.SetLong(lifeFull * 1000);
                }
            }

            // BATTERY STATUS
            PowerLineStatus st2 = status.PowerLineStatus;

            // Offline and Online create the sensor here, so their cases below always find it
            // non-null.
            if (this.lineStatus == null && st2 != System.Windows.Forms.PowerLineStatus.Unknown)
            {
                this.lineStatus = new SensorInt(identifier + "/linestatus", "Power Line", HardwareTypes.BATTERY + 4, identifier);
                server.SensorAdded(this.lineStatus);
            }

            switch (st2)
            {
                case System.Windows.Forms.PowerLineStatus.Offline:
                    this.lineStatus.SetInt(0);
                    break;
                case System.Windows.Forms.PowerLineStatus.Online:
                    this.lineStatus.SetInt(1);
                    break;
                // Any other line state, including Unknown, removes the sensor.
                default:
                    if (lineStatus != null)
                    {
                        server.SensorRemoved(this.lineStatus);
                        this.lineStatus = null;
                    }
                    break;
            }
        }

        void IRsmHardware.Update()
        {
            CheckHardware();
        }
    }
}
