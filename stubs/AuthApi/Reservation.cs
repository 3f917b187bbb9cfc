// Stand-in for the token web API's model APIControllers.Models.Reservation (the fields the callers post).
namespace APIControllers.Models
{
    public class Reservation
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string StartLocation { get; set; }
    }
}
