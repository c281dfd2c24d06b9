/*
 * Carries a notification received from the server, with its device, title, author, body and post
 * time, and turns the post time into a relative phrase for display.
 */
namespace LorroLio.DataAccess
{
    using System;

    public class ServerMobileNotification
    {
        public Guid DeviceId { get; set; }
        public DateTime PostDate { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string Body { get; set; }
        public string PrettyDate
        {
            get
            {
                // Elapsed time is measured against UtcNow, so PostDate is treated as UTC; the
                // absolute value picks the bracket, while the phrase uses the signed TimeSpan
                // fields.
                TimeSpan ts = new TimeSpan(DateTime.UtcNow.Ticks - PostDate.Ticks);
                double delta = Math.Abs(ts.TotalSeconds);

                if (delta < 60)
                {
                    return ts.Seconds == 1 ? "one second ago" : ts.Seconds + " seconds ago";
                }
                if (delta < 120)
                {
                    return "a minute ago";
                }
                if (delta < 2700) //45
                {
                    return ts.Minutes + " minutes ago";
                }
                if (delta < 5400) //90
                {
                    return "an hour ago";
                }
                if (delta < 86400) // 24 * 60 * 60  
                {
                    return ts.Hours + " hours ago";
                }
                if (delta < 172800) //48 * 60 * 60
                {
                    return "yesterday";
                }
                if (delta < 2592000) //30 * 24 * 60 * 60             
                {
                    return ts.Days + " days ago";
                }
                if (delta < 31104000) //12 * 30 * 24 * 60 * 60          
                {
                    int months = Convert.ToInt32(Math.Floor((double)ts.Days / 30));
                    return months <= 1 ? "one month ago" : months + " months ago";
                }

                // Example: a post 361 days old gives a delta of at least 31104000, so this branch
                // runs; 361/365 floors to 0 and the <= 1 test still yields "one year ago", while
                // 800 days gives "2 years ago".
                int years = Convert.ToInt32(Math.Floor((double)ts.Days / 365));
                return years <= 1 ? "one year ago" : years + " years ago";
            }
        }
    }
}
