namespace MBFHI.Models.MobileModels
{
    /// <summary>
    /// The tablet's login answer: Code 1 signed in, 2 no such user (or an empty field), 3 wrong password.
    /// </summary>
    public class MobileLogin
    {
        public int Id { get; set; }
        public string Fullname { get; set; }
        public string Username { get; set; }
        public int Code { get; set; }
    }
}
