// Stand-in for the game's placing mode of furniture: moving a piece shows its interaction zone and
// turns its physical colliders off.
using System.Collections.Generic;
using UnityEngine;

public abstract class IPlacingMode : MonoBehaviour
{
    private MeshRenderer[] m_Renderers;
    private List<string> m_ExcludeTag;
}

public class FurniturePlacingMode : IPlacingMode
{
    private GameObject m_Furniture;
    private GameObject m_InteractionZoneCanvas;
    private List<string> m_PlacingTag;
    private Collider[] m_PhysicalColliders;
    private List<Collider> m_AllColliders;
    private Collider m_PlacingCollider;

    public Transform Furniture => m_Furniture.transform;

    private void Awake()
    {
        if (m_InteractionZoneCanvas != null)
            m_InteractionZoneCanvas.SetActive(false);
    }

    public void PlacingMode(bool value, Material hologramMaterial = null)
    {
        m_InteractionZoneCanvas.SetActive(value);
        foreach (var collider in m_PhysicalColliders)
            collider.enabled = !value;
    }

    /// <summary>Moving furniture is the player's part; nothing here moves it.</summary>
    public void SubscribeToMovingFurnitureInteraction()
    {
    }
}
