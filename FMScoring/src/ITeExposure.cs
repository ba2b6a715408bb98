/*
 * Contract exposing two integer lookups: Style by area and setting, Shape by key.
 */
namespace FMScoring;

public interface ITeExposure
{
    int Style(int storageArea, int setting);

    int Shape(ushort key);
}
