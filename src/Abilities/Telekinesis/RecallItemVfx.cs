/*
 * Shows a glow and particle trail on items whose lease reads as returning. At most 128
 * RecallItemVfx instances stay live. Each polls every 0.05 s, removes itself once the lease no
 * longer reads as returning, and takes particle systems from a shared pool created on first use.
 * On destruction after emitting, it hands its particle system to a RecallParticleTail, which
 * returns it to the pool 0.25 s later so the particles can fade. Shutdown removes all instances
 * and tails, then disposes the pool.
 */
using System;
using ElbeTec.Effects;
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis;

internal sealed class RecallItemVfx:MonoBehaviour
{
    static SorceryParticles pool;
    static int observers;
    readonly Color color=new(85f/255f,207f/255f,1);
    bool counted;ParticleSystem particles;ZNetView view;
    float nextPoll;bool active;

    void Awake()
    {
        // Instances past the cap of 128 destroy themselves without counting.
        if(observers>=128)
        {enabled=false;Destroy(this);return;}
        observers++;counted=true;view=GetComponent<ZNetView>();
    }

    void Update()
    {
        try
        {
            if(Time.time<nextPoll)return;
            nextPoll=Time.time+.05f;
            if(!view)view=GetComponent<ZNetView>();
            if(!(view&&view.IsValid()&&RecallLease.ReturningVisual(
                view.GetZDO()))){Destroy(this);return;}
            // With effects turned off, only the glow is dropped; the component keeps polling so it
            // can resume.
            if(RecallService.Current?.Config.EnableVfx.Value!=true)
            {overlay?.Dispose();overlay=null;return;}
            overlay??=SurfaceGlowSystem.Current?.Begin(gameObject);
            if(!particles)
            {
                if(pool==null)pool=new(RecallService.Current.Log);
                particles=pool.Create(null,"RecallTrail");
                // A burst of six particles marks the trail's start; after that, one is emitted per
                // poll.
                for(int i=0;i<6;i++)
                    SorceryParticles.Emit(particles,transform.position,
                        Vector3.zero,color,.2f,.08f);
            }
            active=true;
            SorceryParticles.Emit(particles,transform.position,
                Vector3.zero,color,.2f,.04f);
        }
        catch(Exception e)
        {
            RecallService service=RecallService.Current;
            if(service!=null)service.Log.LogWarning(
                "Recall particles stopped: "+e);
            Destroy(this);
        }
    }

    SurfaceGlowSystem.Handle overlay;
    void Release(bool fade=false)
    {
        overlay?.Dispose();overlay=null;
        if(particles&&pool!=null)
        {
            if(fade)particles.gameObject.AddComponent<
                RecallParticleTail>().Initialize(pool,particles);
            else pool.Release(particles);
        }
        particles=null;
    }
    void OnDisable()
    {overlay?.Dispose();overlay=null;}
    void OnDestroy()
    {
        Release(active);
        // Only instances that incremented in Awake decrement, so the count stays exact.
        if(counted){observers--;counted=false;}
    }

    internal static void Shutdown()
    {
        foreach(RecallItemVfx vfx in
            FindObjectsByType<RecallItemVfx>(
                FindObjectsInactive.Include,FindObjectsSortMode.None))
        {vfx.Release();vfx.enabled=false;Destroy(vfx);}
        // Tails are finished before the pool is disposed, so their systems go back to a live pool.
        foreach(RecallParticleTail tail in
            FindObjectsByType<RecallParticleTail>(
                FindObjectsInactive.Include,FindObjectsSortMode.None))
            tail.Finish();
        pool?.Dispose();
        pool=null;
    }
}

internal sealed class RecallParticleTail:MonoBehaviour
{
    SorceryParticles pool;
    ParticleSystem system;
    internal void Initialize(
        SorceryParticles pool,ParticleSystem system)
    {
        this.pool=pool;this.system=system;
        Invoke(nameof(Finish),.25f);
    }
    internal void Finish()
    {
        ParticleSystem value=system;system=null;
        if(value)pool.Release(value);
        Destroy(this);
    }
    void OnDisable()
    {if(system)Finish();}
}
