/*
 * Gallery card view exposing its object, art mesh, colliders, prefab, ownership and name; ShowCard
 * takes an alpha, and its lerp argument defaults to true.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
  public interface IGalleryCard
  {
    GameObject GameObject { get; }
    Transform Transform { get; }
    GUID Framing { get; }
    MeshRenderer ArtMesh { get; }
    float ArtInverseAspectRatio { get; }
    Transform ArtMeshParent { get; }
    IGalleryCard Prefab { get; }
    Collider Collider { get; }
    Collider GalleryButtonCollider { get; }
    void ShowCard(float alpha, bool lerp = true);
    void OnGalleryShow(bool show);

    bool Owned { get; }
    string Name { get; }
  }
}
