namespace BrareVel.Application.Interfaces;

public interface IProfileSessionLeaseManager
{
    IReadOnlyCollection<string> GetInUseProfileIds();
}
