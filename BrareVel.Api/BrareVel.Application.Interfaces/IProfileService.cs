using BrareVel.Application.DTOs;
using BrareVel.Domain.Entities;

namespace BrareVel.Application.Interfaces;

public interface IProfileService
{
    Task<IReadOnlyList<ProfileDto>> GetProfilesAsync();

    Task<IReadOnlyList<Profile>> GetDomainProfilesAsync();
}
