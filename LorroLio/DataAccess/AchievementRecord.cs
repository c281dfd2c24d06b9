/*
 * Plain record of one achievement earned by a device, holding its type, time, message and a
 * numeric value as public fields.
 */
using SQLite;
using Newtonsoft.Json;
using System;

namespace LorroLio.DataAccess
{
    public class AchievementRecord
    {


        public AchievementRecord()
        {

        }

        public Guid AchievementRecordId;
        public string AchievementType;
        public Guid DeviceId;
        public DateTime DateAchieved;
        public string Message;
        public int Value;

    }

}
