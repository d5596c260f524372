/*
 * Carries the result of a staff clock action: the attendance record, whether the staff member is
 * now clocked in, and the hours.
 */
using System.Linq.Expressions;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Domain.Common;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Security;
using GalreVik.Domain.Staff;

namespace GalreVik.Application.Staff;

public sealed record AttendanceResult(AttendanceRecord Record, bool ClockedIn, decimal Hours);
