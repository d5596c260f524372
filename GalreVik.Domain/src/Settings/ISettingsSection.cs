/*
 * Marks a class as one settings section. The settings service keeps one stored copy per section
 * and creates a section with its parameterless constructor, so the constructor's values are the
 * defaults a new installation starts with.
 */
namespace GalreVik.Domain.Settings;

public interface ISettingsSection { }
