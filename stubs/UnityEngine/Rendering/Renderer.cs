// Engine stand-in: base of the renderers; keeps its materials and property block. Reading `material` gives the
// renderer its own copy of a material it does not own yet, as the engine does.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        MaterialPropertyBlock m_Block;
        List<MaterialPropertyBlock> m_Blocks = new List<MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName
        {
            get => SortingLayer.IDToName(sortingLayerID);
            set => sortingLayerID = SortingLayer.NameToID(value);
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // A material set here is the renderer's own: reading it back gives the same object.
        public Material material
        {
            get
            {
                Instance();
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                Own(value);
            }
        }

        public Material[] materials
        {
            get
            {
                Instance();
                return sharedMaterials;
            }
            set
            {
                sharedMaterials = value;
                foreach (Material m in m_Materials) Own(m);
            }
        }

        void Own(Material m)
        {
            if (m != null) m.m_Owner = this;
        }

        void Instance()
        {
            for (int i = 0; i < m_Materials.Length; i++)
                if (m_Materials[i] != null && m_Materials[i].m_Owner != this)
                {
                    m_Materials[i] = new Material(m_Materials[i]);
                    m_Materials[i].name = m_Materials[i].name + " (Instance)";
                    m_Materials[i].m_Owner = this;
                }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_Block = Copy(properties);

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_Block != null) dest.CopyFrom(m_Block);
        }

        // A block for one sub-material only (by its index in the materials).
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            while (m_Blocks.Count <= materialIndex) m_Blocks.Add(null);
            m_Blocks[materialIndex] = Copy(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (materialIndex < m_Blocks.Count && m_Blocks[materialIndex] != null) dest.CopyFrom(m_Blocks[materialIndex]);
        }

        static MaterialPropertyBlock Copy(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) return null;
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            return copy;
        }
    }
}
