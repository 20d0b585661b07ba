/*
 * Declares immutable records carrying login, user-creation and user-edit data; nullable members
 * hold optional values.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NexusM.Data;
using NexusM.Models;

namespace NexusM.Controllers;

public record LoginDto(string Username, string? Pin);
public record CreateUserDto(string Username, string Pin, string? UserType, string? DisplayName, string? ChildSettings = null);
/// <summary>
/// Every member here is nullable, unlike CreateUserDto, whose Username and Pin are non-nullable
/// strings.
/// </summary>
public record EditUserDto(string? DisplayName, string? UserType, string? Pin, string? ChildSettings = null);
